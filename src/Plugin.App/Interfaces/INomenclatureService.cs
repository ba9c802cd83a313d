using System;
using System.Collections.Generic;
using Clients.Ixtano.Models;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Номенклатура сервиса Bellissimo: коды упаковки, штрихкоды и ИКПУ товаров
    /// </summary>
    public interface INomenclatureService
    {
        ProductDto GetProduct(Guid productId);
        List<ProductDto> GetProduct(List<Guid> productIds);
        ProductDto GetProductTest();
        bool UpdateNomenclature();
        void Start();
        void Stop();
    }
}
