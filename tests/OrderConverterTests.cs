/*
 * Drives whole sales through a Terminal created with the outOfHours flag and checks how the
 * plug-in turns an order's items and payments into a sale for the fiscal module. Successful cases
 * expect receipt № 1 and the QR sum, which is the money the sale takes in tiins, a hundred per
 * unit of the order's prices. Refused cases expect the cashier's error line, the plain cheque and
 * no receipt number.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary> The sale that OrderConverter builds, as the fiscal module takes it (the QR carries the sum paid in tiins) or refuses it. </summary>
    public class OrderConverterTests
    {
        /// <summary>
        /// Tea costs 10000, so 15000 cash still gives sum=1000000: only the cost is sold. Three
        /// teas at 30000, less the 8000 certificate, leave 22000 cash and sum=2200000. Out of
        /// hours, tea and cola paid 22000 by card sell only the 12000 cola, so sum=1200000.
        /// </summary>
        [Theory]
        [InlineData("over-payment returned from cash", false, "sum=1000000", "add Чай", "pay Наличные 15000")]
        [InlineData("certificate deducted from the items, rounding evened", false, "sum=2200000", "add Чай", "add Чай", "add Чай", "pay Сертификат # 8000", "pay Наличные 22000")]
        [InlineData("SailPlay spread as discount, remainder placed", false, "sum=2300000", "add Чай", "add Картофель фри", "pay SailPlay 5000", "pay Наличные 23000")]
        [InlineData("SailPlay spread over fractional amounts", false, "sum=500000", "add Чай 0.5", "add Картофель фри 0.5", "pay SailPlay 9000", "pay Наличные 5000")]
        [InlineData("outside fiscal hours only marked goods", true, "sum=1200000", "add Кола 0.5", "add Чай", "pay Visa 22000")]
        [InlineData("outside fiscal hours marked goods sell for cash", true, "sum=1200000", "add Кола 0.5", "pay Наличные 12000")]
        public void SaleFollowsThePayments(string rule, bool outOfHours, string sum, params string[] order)
        {
            using var terminal = new Terminal(outOfHours);
            // Every case opens the shift first and ends with print, after which the receipt must
            // appear.
            var output = terminal.Run(new[] { "open", "order hall" }.Concat(order).Append("print").ToArray());

            // The rule name and the whole output go into the failure message, so a failing row
            // shows which case broke and what the terminal printed.
            Assert.True(output.Contains("| Номер чека: № 1") && output.Contains(sum), rule + "\n" + output);
        }

        /// <summary>
        /// The rows cover no payment at all, a delivery from a non-fiscal origin, and payments
        /// short of the cost (tea 10000 plus cola 12000 against 10000 paid). They also cover an
        /// employee payment whose message carries a second line, and, out of hours, a cash pickup
        /// and a card-paid unmarked tea.
        /// </summary>
        [Theory]
        [InlineData(false, "К заказу не был добавлен ни один из типов оплаты", "order hall", "add Чай")]
        [InlineData(false, "Заказ поступил не из фискализируемого источника", "order delivery yandex", "add Чай", "pay Payme 10000")]
        [InlineData(false, "Типы оплат должны полностью покрывать стоимость заказа", "order hall", "add Чай", "add Кола 0.5", "pay Наличные 10000")]
        [InlineData(false, "Заказ не был фискализирован\nParameter name: TimeException", "order hall", "add Чай", "pay Сотрудник * 10000")]
        [InlineData(true, "Заказ не был фискализирован\n| Cheque", "order pickup", "add Чай", "pay Наличные 10000")]
        [InlineData(true, "Чек не содержит позиций для фискализации", "order hall", "add Чай", "pay Visa 10000")]
        public void RefusalReachesTheCashierAndTheChequeStillPrints(bool outOfHours, string message, params string[] order)
        {
            using var terminal = new Terminal(outOfHours);
            // Carriage returns are stripped so the \n inside the expected messages matches
            // whatever line ending the output uses.
            var output = terminal.Run(new[] { "open" }.Concat(order).Append("print").ToArray()).Replace("\r", "");

            Assert.Contains("[ERROR] iiko-universal-communicator: " + message, output);
            // The plain cheque for order #1 still prints after the refusal, and no receipt number
            // appears anywhere.
            Assert.Contains("| Cheque, order #1", output);
            Assert.DoesNotContain("Номер чека", output);
        }
    }
}
