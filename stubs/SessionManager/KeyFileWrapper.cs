// Stand-in for the native keys.dsp library (torneTec.Common._torneTecManagedWrapper.KeyFileWrapper), which is not in
// this repository. Its keys.dsp is a plain text form of its own: one key a line, "CD build no, CD version, product,
// version"; blank lines and lines starting with ';' are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torneTec.Common._torneTecManagedWrapper
{
    public class KeyFileWrapper
    {
        private readonly List<string[]> keys = new List<string[]>();

        public int MWClearKeyList()
        {
            this.keys.Clear();
            return 0;
        }

        /// <summary>
        /// Appends the keys of the file; a file with a line that is no key adds nothing and gives 1.
        /// </summary>
        public int MWLoadKeyFile(string file)
        {
            List<string[]> read = new List<string[]>();
            foreach (string line in File.ReadAllLines(file))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] fields = trimmed.Split(',').Select(f => f.Trim()).ToArray();
                uint buildNo;
                if (fields.Length != 4 || !uint.TryParse(fields[0], out buildNo))
                {
                    return 1;
                }

                read.Add(fields);
            }

            this.keys.AddRange(read);
            return 0;
        }

        public int MWSaveKeyFileEx(string path)
        {
            File.WriteAllLines(path, this.keys.Select(k => string.Join(", ", k)));
            return 0;
        }

        public int MWGetKeyCount()
        {
            return this.keys.Count;
        }

        public int MWGetKeyCDBuildNo(int i, out uint uintResult)
        {
            uintResult = 0;
            return this.IsIndex(i) && uint.TryParse(this.keys[i][0], out uintResult) ? 0 : 1;
        }

        public int MWGetKeyCDVersion(int i, out string stringResult)
        {
            return this.Field(i, 1, out stringResult);
        }

        public int MWGetKeyProduct(int i, out string stringResult)
        {
            return this.Field(i, 2, out stringResult);
        }

        public int MWGetKeyVersion(int i, out string stringResult)
        {
            return this.Field(i, 3, out stringResult);
        }

        private bool IsIndex(int i)
        {
            return i >= 0 && i < this.keys.Count;
        }

        private int Field(int i, int field, out string stringResult)
        {
            stringResult = this.IsIndex(i) ? this.keys[i][field] : string.Empty;
            return this.IsIndex(i) ? 0 : 1;
        }
    }
}
