using System;
using System.IO;
using Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The plug-in started in the host stand-in in a new work folder: bellissimo.json and configs/ copied from the host,
    /// Nomenclature.dat fresh from the Bellissimo menu, fiscal hours the whole day unless <c>outOfHours</c> empties them.
    /// </summary>
    internal sealed class Terminal : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private FrontHost _host;

        public Terminal(bool outOfHours = false, Action<string> prepare = null)
        {
            WorkDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(WorkDirectory, "configs"));
            var bellissimo = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bellissimo.json"));
            // Deleting the quoted whole-day interval leaves the fiscal hours empty. This works
            // only while bellissimo.json spells the interval exactly this way.
            File.WriteAllText(Path.Combine(WorkDirectory, "bellissimo.json"), outOfHours ? bellissimo.Replace("\"00:00-23:59:59\"", "") : bellissimo);
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs")))
                File.Copy(file, Path.Combine(WorkDirectory, "configs", Path.GetFileName(file)));
            WriteNomenclature(DateTimeOffset.Now, JObject.Parse(bellissimo)["MenuItems"]);
            // This runs after the defaults are written, so it can replace or remove any of them.
            prepare?.Invoke(WorkDirectory);
        }

        public string WorkDirectory { get; }

        /// <summary>
        /// This throws until configs/logs exists.
        /// </summary>
        public string Log => File.ReadAllText(Directory.GetFiles(Path.Combine(WorkDirectory, "configs", "logs"))[0]);

        /// <summary> Types the lines (the first run starts the plug-in) and returns what the POS showed meanwhile. </summary>
        public string Run(params string[] lines)
        {
            // The host is built once, so later calls go on in the same session.
            _host ??= new FrontHost(WorkDirectory, _output);
            // Output builds up across runs, so this offset keeps earlier runs' text out of the
            // result.
            var start = _output.ToString().Length;
            _host.Run(new StringReader(string.Join("\n", lines)));
            return _output.ToString().Substring(start);
        }

        public void WriteNomenclature(DateTimeOffset updateAt, JToken menuItems) =>
            File.WriteAllText(Path.Combine(WorkDirectory, "configs", "Nomenclature.dat"), JsonConvert.SerializeObject(new { UpdateAt = updateAt, Data = menuItems }));

        public void Dispose() => _host?.Dispose();

        public static string Session(params string[] lines)
        {
            using var terminal = new Terminal();
            return terminal.Run(lines);
        }
    }
}
