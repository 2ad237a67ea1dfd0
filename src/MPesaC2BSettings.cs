/*
 * Loads the settings once from a JSON file in the folder of the assembly holding this class, then
 * hands the same cached object to each caller of Default. The setters are public, so any code that
 * changes a property, as the tests do, changes it for every later reader.
 */
using System.IO;
using Newtonsoft.Json;

namespace Resto.Front.Api.MPesaPaymentPlugin
{
    /// <summary>
    /// Настройки плагина, читаются из MPesaC2BSettings.json рядом со сборкой плагина.
    /// </summary>
    internal sealed class MPesaC2BSettings
    {
        private static MPesaC2BSettings defaultInstance;

        public static MPesaC2BSettings Default
        {
            get
            {
                // The first read deserializes the file, and later reads return the cached object,
                // so edits to the file after that point are not seen.
                if (defaultInstance == null)
                {
                    var path = Path.Combine(Path.GetDirectoryName(typeof(MPesaC2BSettings).Assembly.Location),
                        "MPesaC2BSettings.json");
                    // A missing file makes File.ReadAllText throw, and a file whose JSON is null
                    // leaves the field null, so the next read loads the file again.
                    defaultInstance = JsonConvert.DeserializeObject<MPesaC2BSettings>(File.ReadAllText(path));
                }
                return defaultInstance;
            }
        }

        /// <summary>
        /// Адрес middleware M-Pesa.
        /// </summary>
        public string MiddlewareUrl { get; set; }

        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }

        public string C2BBusinessShortCode { get; set; }

        public string ExpressBusinessShortcode { get; set; }

        public string PassKey { get; set; }

        /// <summary>
        /// These are attempt counts and millisecond waits read outside this class; the tests set
        /// them to 2, 10, 3 and 10 to keep retries short.
        /// </summary>
        public int RegisterUrlAttempts { get; set; }

        public int RegisterUrlTimeoutMs { get; set; }

        public int GetC2BTransactionAttempts { get; set; }

        public int AttemptTimeoutMs { get; set; }
    }
}
