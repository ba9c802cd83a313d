/*
 * Fixed sample organization whose dine-in, pickup and delivery schedules accept fiscal cheques
 * from 00:01 to 23:59 every day.
 */
using System.Collections.Generic;
using Clients.Ixtano.Models;

namespace Plugin.App.Helpers
{
    public class TestDataHelper
    {
        /// <summary>
        /// A single list instance is shared by every day and by all three schedules, so changing it
        /// changes them all.
        /// </summary>
        static List<string> fiscalTime = new List<string> { "00:01-23:59" };
        static TimeInterval interval = new TimeInterval()
        {
            Thursday = fiscalTime,
            Monday = fiscalTime,
            Tuesday = fiscalTime,
            Wednesday = fiscalTime,
            Friday = fiscalTime,
            Saturday = fiscalTime,
            Sunday = fiscalTime
        };
        public static OrganizationDto organization = new OrganizationDto(
            new Organization()
            {
                Inn = "123456789",
                Name = "Sample Company",
                RestaurantAddress = "Sample City, Sample Street, 1",
                DineInFiscalTimes = interval,
                PickUpFiscalTimes = interval,
                DeliveryFiscalTimes = interval
            });
    }
}
