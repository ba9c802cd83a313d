/*
 * Tests two plug-in helpers. The first is AcceptFiscalChequeToday on a weekly TimeInterval, which
 * must accept only a range listed under today's weekday that holds the current time. The second is
 * BellissimoPluginConfigurationService, which reads its XML from the configs directory, falls back
 * to the base file and publishes each new value on Changed. The assembly attribute makes xUnit run
 * this assembly's test classes one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using Clients.Ixtano.Models;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Services;
using Plugin.Sdk.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConfigurationAndTimeTests
    {
        [Fact]
        public void FiscalHoursAcceptOnlyTodaysRangeThatHoldsNow()
        {
            // Fills only today's property, found through reflection by the name that
            // DateTime.Now.DayOfWeek gives.
            TimeInterval Today(List<string> hours)
            {
                var interval = new TimeInterval();
                typeof(TimeInterval).GetProperty(DateTime.Now.DayOfWeek.ToString()).SetValue(interval, hours);
                return interval;
            }

            // A malformed entry does not spoil the list: the full-day range after it still admits
            // the current time.
            Assert.True(Today(new List<string> { "bad", "00:00-23:59:59" }).AcceptFiscalChequeToday());
            Assert.False(Today(new List<string>()).AcceptFiscalChequeToday());
            Assert.False(Today(null).AcceptFiscalChequeToday());
            Assert.False(((TimeInterval)null).AcceptFiscalChequeToday());
            var tomorrow = new TimeInterval();
            // A full-day range under tomorrow's weekday must not count for today.
            typeof(TimeInterval).GetProperty(DateTime.Now.AddDays(1).DayOfWeek.ToString()).SetValue(tomorrow, new List<string> { "00:00-23:59:59" });
            Assert.False(tomorrow.AcceptFiscalChequeToday());
        }

        [Fact]
        public void ConfigurationComesFromConfigsFileElseBaseFileAndChangesWithTheFile()
        {
            var configs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using var service = new BellissimoPluginConfigurationService(new GeneralTerminalInfo { ConfigsDirectoryPath = configs }, new CachingService(), null);
            var changes = new List<BellissimoConfig>();
            using var subscription = service.Changed.Subscribe(changes.Add);

            Assert.Equal(string.Empty, service.Get().TerminalId); // base.bellissimo_config.xml; the default has null

            // File.WriteAllText throws when the directory is missing, so the service must have
            // created the configs directory by this point.
            File.WriteAllText(Path.Combine(configs, "bellissimo_config.xml"), "<BellissimoConfig><TerminalId>T-9</TerminalId></BellissimoConfig>");
            Assert.Equal("T-9", service.Changed.Timeout(TimeSpan.FromSeconds(10)).FirstAsync().Wait().TerminalId);
            Assert.Equal("T-9", service.Get().TerminalId);

            service.Save(new BellissimoConfig { TerminalId = "T-10", DataFile = "data.json" });
            // Save publishes on Changed before it returns, so the last collected value is already
            // T-10 without waiting.
            Assert.Equal("T-10", changes[changes.Count - 1].TerminalId);
            Assert.Contains("T-10", File.ReadAllText(Path.Combine(configs, "bellissimo_config.xml")));
        }
    }
}
