namespace Plugin.App.Enums
{
    /// <summary>
    /// Какие позиции фискализируются вне фискального времени
    /// </summary>
    public enum FiscalChequeStatus
    {
        /// <summary> Все позиции </summary>
        Full,
        /// <summary> Только маркированные товары </summary>
        Partial
    }
}
