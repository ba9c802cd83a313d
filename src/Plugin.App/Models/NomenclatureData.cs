/*
 * Holds a product collection together with the moment it was updated.
 */
using System;
using System.Collections.Generic;

namespace Plugin.App.Models
{
    public class NomenclatureData
    {
        public DateTimeOffset UpdateAt { get; set; }
        public ICollection<Clients.Ixtano.Models.ProductDto> Data { get; set; }
    }
}
