/*
 * Runs the plug-in end to end through a Terminal, typing commands as a cashier would, and asserts
 * on the text it writes, its log and its work directory. The commands open and close the cafe
 * session, create orders, add items and payments, print, press buttons and wait. The cases cover
 * selling a printed cheque, refunding and reselling a delivery, and shift opening and closing.
 * They also cover setting a marking code, syncing Bellissimo data, admin-only configuration and
 * fiscalizing cooked deliveries with webhook reports. The rest are reprinting a receipt, the
 * nomenclature file's lifetime, live settings changes and logging. UniversalCommunicatorClient
 * numbers each sale by how many receipts it already holds.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary> What the plug-in does, typed into the host stand-in as a cashier would. </summary>
    public class PluginTests
    {
        /// <summary>
        /// Command that presses the data-sync button; several tests use it to make the plug-in
        /// refetch Bellissimo data.
        /// </summary>
        private const string Sync = "press UC: Синхронизация данных Bellissimo EPOS";

        /// <summary>
        /// Counts non-overlapping occurrences: splitting "a|b|a" on "a" gives three pieces, so the
        /// count is two.
        /// </summary>
        private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        [Fact]
        public void PrintedChequeIsSoldAndItsFiscalDataWrittenIntoTheOrder()
        {
            // A modifier, a compound pizza and cola put every item kind into one sale. The 155000
            // cash gives the QR sum 15500000 in tiins.
            var output = Terminal.Session("open", "order hall", "add Пицца Маргарита", "mod Сыр", "compound Пицца Маргарита | Пицца Пепперони",
                "add Кола 0.5", "pay Наличные 155000", "print", "wait 11", "show");

            var fiscal = output.IndexOf("| Номер чека: № 1", StringComparison.Ordinal);
            var cheque = output.IndexOf("| Cheque, order #1", StringComparison.Ordinal);
            var feedback = output.IndexOf("| [QR] https://feedback.example/qr?orderId=", StringComparison.Ordinal);
            // The fiscal block must print above the cheque, and the feedback QR below it.
            Assert.True(fiscal >= 0 && fiscal < cheque && cheque < feedback, output);
            Assert.Contains("sum=15500000", output);
            // The sale's fiscal data is kept in the order's data under UniversalCommunicator. It
            // starts with the client's fixed terminal id and the first receipt sequence.
            Assert.Contains("data UniversalCommunicator = {\"TerminalId\":\"UZ000000000001\",\"ReceiptSeq\":\"1\"", output);
        }

        [Fact]
        public void DeliveryWhosePaymentChangedIsRefundedAndSoldAgain()
        {
            // The first delivery is sold when cooked. Marking it is_payment_changed and printing
            // then refunds that sale and sells again. The second delivery gets unreadable fiscal
            // data, a lone "{", before its print.
            var output = Terminal.Session("open", "order delivery Glovo", "add Чай", "pay Payme 10000", "cook", "wait 3",
                "data is_payment_changed true", "pay Наличные 5000", "print",
                "order delivery Glovo", "add Чай", "pay Payme 10000", "data UniversalCommunicator {", "data is_payment_changed true", "print");

            Assert.Contains("[INFO] iiko-universal-communicator: Возврат успешно выполнен", output);
            // The resale is № 2, not № 1, because the client numbers a sale by the receipts it
            // holds and a refund keeps the refunded one.
            Assert.Contains("| Номер чека: № 2", output);
            // stored fiscal data that cannot be read: neither a refund nor a second sale
            Assert.Contains("[ERROR] iiko-universal-communicator: Unexpected end", output);
            Assert.DoesNotContain("№ 3", output);
        }

        [Fact]
        public void CafeSessionOpensAndClosesTheShift()
        {
            // The second open and the second close each find the shift already in that state.
            // SwitchShift then returns false, which the plug-in reports as a failure.
            var output = Terminal.Session("open", "open", "close", "close");

            // Trimming each line drops any carriage return that Split('\n') leaves behind, so the
            // four lines compare exactly.
            Assert.Equal(new[]
            {
                "[INFO] iiko-universal-communicator: Смена успешно открыта",
                "[ERROR] iiko-universal-communicator: Произошел сбой при открытии смены",
                "[INFO] iiko-universal-communicator: Смена успешно закрыта",
                "[ERROR] iiko-universal-communicator: Произошел сбой при закрытии смены"
            }, output.Trim().Split('\n').Select(line => line.Trim()));
        }

        [Fact]
        public void MarkButtonGivesTheChosenItemTheTypedCode()
        {
            // Presses Mark, answers the chooser with 1 and types the code; show then lists each
            // item with its status and mark.
            var output = Terminal.Session("order hall", "add Чай", "add Кола 0.5", "press Mark", "1", "0104780069000130TEST", "show");

            Assert.Contains("Кола 0.5 x1 = 12000 [Added] mark 0104780069000130TEST", output);
            // The tea line must end right after its status, so no mark was set on it.
            Assert.Contains("Чай x1 = 10000 [Added]\n", output.Replace("\r", ""));
        }

        [Fact]
        public void SyncButtonFetchesOrganizationAndNomenclatureAgain()
        {
            using var terminal = new Terminal();
            var sale = new[] { "open", "order hall", "add Чай", "pay Visa 10000", "print" };
            // The first sale's output carries the organization id held in bellissimo.json.
            Assert.Contains("organizationId=c3000000-0000-4000-8000-000000000001", terminal.Run(sale));
            var data = Path.Combine(terminal.WorkDirectory, "bellissimo.json");
            File.WriteAllText(data, File.ReadAllText(data).Replace("c3000000-0000-4000-8000-000000000001", "c3000000-0000-4000-8000-000000000002"));
            File.Delete(Path.Combine(terminal.WorkDirectory, "configs", "Nomenclature.dat"));

            // After the id in the file is changed and Nomenclature.dat is deleted, a sync must
            // report success, use the new id and write the nomenclature file anew.
            var output = terminal.Run(Sync, "wait 1", "order hall", "add Чай", "pay Visa 10000", "print");
            Assert.Contains("[INFO] iiko-universal-communicator: Данные Bellissimo успешно обновлены", output);
            Assert.Contains("organizationId=c3000000-0000-4000-8000-000000000002", output);
            Assert.True(File.Exists(Path.Combine(terminal.WorkDirectory, "configs", "Nomenclature.dat")));

            File.Delete(data);
            // With bellissimo.json gone, the sync reports an error instead of success.
            Assert.Contains("[ERROR] iiko-universal-communicator: Данные Bellissimo не удалось обновить: ", terminal.Run(Sync));
        }

        [Fact]
        public void ConfigurationOpensOnlyForAnAdmin()
        {
            var terminal = new Terminal();
            // Each press asks for the admin PIN once, whatever PIN is typed afterwards.
            using (terminal)
                Assert.Equal(2, Count(terminal.Run("press UC: Конфигурация", "1111", "press UC: Конфигурация", "9999"), "[INPUT] Введите пин-код администратора"));

            // WPF does not run under Mono: the log shows which window the plug-in went on to show
            var log = terminal.Log;
            var notification = log.IndexOf("DialogService.ShowNotification", StringComparison.Ordinal);
            // A notification must be logged before the dialog.
            Assert.True(notification >= 0 && notification < log.IndexOf("DialogService.ShowDialog", StringComparison.Ordinal), log);
        }

        [Fact]
        public void CookedDeliveryIsMarkedFiscalizedAndReportedToBellissimo()
        {
            using var terminal = new Terminal();
            // The Glovo order carries markedProductsUrl in its data and is cooked, after which the
            // cola shows a mark. The Yandex order is cooked too, and then select 1, show and print
            // follow.
            var output = terminal.Run("open", "order delivery Glovo", "data markedProductsUrl https://bellissimo.example/marked/1", "add Кола 0.5", "add Чай",
                "pay Payme 22000", "cook", "wait 3", "order delivery Yandex", "add Чай", "pay Payme 10000", "cook", "wait 3", "select 1", "show", "print");

            Assert.Contains("Кола 0.5 x1 = 12000 [CookingCompleted] mark 0104780069000130215!bX8KL", output);
            // The cooked Glovo sale is the only one: the print shows receipt № 1 once and makes no
            // № 2.
            Assert.Equal(1, Count(output, "| Номер чека: № 1"));
            Assert.DoesNotContain("№ 2", output);
            // The file holds one JSON object per line, one per cooked delivery. Glovo's reports
            // success with its receipt sequence, and Yandex's reports failure with the refusal
            // text.
            var webhooks = File.ReadAllLines(Path.Combine(terminal.WorkDirectory, "webhooks.jsonl")).Select(JObject.Parse).ToList();
            Assert.Equal(2, webhooks.Count);
            Assert.Equal(("successful", "1"), ((string)webhooks[0]["Status"], (string)webhooks[0]["ReceiptSeq"]));
            Assert.Equal(("failed", "Заказ поступил не из фискализируемого источника"), ((string)webhooks[1]["Status"], (string)webhooks[1]["ErrorMessage"]));
        }

        [Fact]
        public void RepeatButtonPrintsSavedFiscalDataOrFiscalizesNow()
        {
            // The first order is printed and then reprinted with the repeat button. The second is
            // printed while the shift is closed, which the fiscal module refuses; after reopening,
            // the repeat button sells it.
            var output = Terminal.Session("open", "order hall", "add Чай", "pay Наличные 10000", "print", "press Повтор чека",
                "close", "order hall", "add Чай", "pay Наличные 10000", "print", "open", "press Повтор чека");

            Assert.Equal(2, Count(output, "| Номер чека: № 1"));
            Assert.Contains("[ERROR] iiko-universal-communicator: Фискальный модуль: смена не открыта", output);
            // It is № 2 because the refused sale threw before it was numbered, so the client still
            // held only one receipt.
            Assert.Equal(1, Count(output, "| Номер чека: № 2"));
        }

        [Fact]
        public void NomenclatureFileIsUsedWhileFreshAndFetchedWhenStaleOrMissing()
        {
            var sale = new[] { "open", "order hall", "add Чай", "pay Visa 10000", "wait 1", "print" };
            // A single entry with an empty id matches no product, so tea has no nomenclature data.
            var withoutTea = JArray.FromObject(new[] { new { Id = Guid.Empty, PackageCode = "1" } });
            using (var fresh = new Terminal())
            {
                // An 11-hour-old file is still used as it stands, so tea's missing data stops the
                // sale.
                fresh.WriteNomenclature(DateTimeOffset.Now.AddHours(-11), withoutTea);
                Assert.Contains("Не удалось получить данные для Чай из сервиса Bellissimo", fresh.Run(sale));
            }

            using (var stale = new Terminal())
            {
                // A 13-hour-old file is refetched instead: the sale goes through, and the file
                // then holds the fetched data.
                stale.WriteNomenclature(DateTimeOffset.Now.AddHours(-13), withoutTea);
                Assert.Contains("| Номер чека: № 1", stale.Run(sale));
                Assert.Contains("4780069000178", File.ReadAllText(Path.Combine(stale.WorkDirectory, "configs", "Nomenclature.dat")));
            }

            // a fetch that keeps failing is retried by one task, not by one more at each sync
            var failing = new Terminal(prepare: work =>
            {
                // A directory in place of Nomenclature.dat makes every write of the file fail.
                File.Delete(Path.Combine(work, "configs", "Nomenclature.dat"));
                Directory.CreateDirectory(Path.Combine(work, "configs", "Nomenclature.dat"));
            });
            using (failing)
                failing.Run(Sync, Sync, "wait 1");
            Assert.Equal(1, Count(failing.Log, "Get or write nomenclature data is failded"));

            // With no file at all, the nomenclature is fetched and the sale succeeds.
            using var missing = new Terminal(prepare: work => File.Delete(Path.Combine(work, "configs", "Nomenclature.dat")));
            Assert.Contains("| Номер чека: № 1", missing.Run(sale));
        }

        [Fact]
        public void ChangedSettingsFileTakesEffectWhileRunning()
        {
            using var terminal = new Terminal();
            var sale = new[] { "wait 2", "open", "order delivery Glovo", "add Чай", "pay Payme 10000", "print" };
            Assert.Contains("| Номер чека: № 1", terminal.Run(sale));

            // Rewriting the settings file while the terminal runs must change the next sale. Glovo
            // is now among the non-fiscal origins, written as lowercase glovo, so the origin match
            // must ignore case for the expected refusal.
            File.WriteAllText(Path.Combine(terminal.WorkDirectory, "configs", "universalcommunicator_config.xml"),
                "<UniversalCommutatorConfig><NotFiscalSource>Yandex;glovo</NotFiscalSource><FeatureFlag>true</FeatureFlag></UniversalCommutatorConfig>");
            Assert.Contains("[ERROR] iiko-universal-communicator: Заказ поступил не из фискализируемого источника", terminal.Run(sale));
        }

        [Fact]
        public void OrderChangesAndChequesAreLogged()
        {
            var terminal = new Terminal();
            using (terminal)
                terminal.Run("order hall", "add Чай", "pay Visa 10000", "print", "wait 2");

            // Both an order-change debug line and the cheque line must reach the log once the
            // terminal is disposed.
            Assert.Contains("[DEBUG]: observable to change order", terminal.Log);
            Assert.Contains("CashCheque added information", terminal.Log);
        }
    }
}
