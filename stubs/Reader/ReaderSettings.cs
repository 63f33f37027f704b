// Stand-in for the PIN pad / card reader: what its user gives it (the card to swipe, the PIN to
// key, the key to press, the digits to enter...), from the command line (--name value) or from a
// settings file of name=value lines (--settings file).
using System;
using System.IO;
using System.Reflection;

namespace Reader
{
    public class ReaderSettings
    {
        public string Name = "PIN Pad";
        /// <summary>Track data of the card the cardholder swipes.</summary>
        public string Card = "%B4012345678909^CARDHOLDER/TEST^25121010000000000000?;4012345678909=25121010000000000000?";
        /// <summary>What the cardholder keys on a manual entry: PAN=expiry (YYMM).</summary>
        public string Manual = "4012345678909=2512";
        public string Pin = "1234";
        /// <summary>The key the cardholder presses on a prompt.</summary>
        public int Key = 1;
        public string Digits = "12345";
        /// <summary>The signature, as x,y points separated by ';'.</summary>
        public string Signature = "10,40;30,10;50,40;70,10";
        /// <summary>The PAN of the chip card the cardholder inserts.</summary>
        public string Chip = "4761739001010010";
        public string Atr = "3B6800000073C84013009000";
        /// <summary>Milliseconds the cardholder takes before each answer.</summary>
        public int Delay = 200;

        public static ReaderSettings Parse(string[] args)
        {
            ReaderSettings settings = new ReaderSettings();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string name = args[i].TrimStart('-');
                if (name.Equals("settings", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string line in File.ReadAllLines(args[i + 1]))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && !line.TrimStart().StartsWith("#"))
                            settings.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                    }
                }
                else
                {
                    settings.Set(name, args[i + 1]);
                }
            }
            return settings;
        }

        private void Set(string name, string value)
        {
            FieldInfo field = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (field == null)
                throw new ArgumentException("unknown setting " + name);
            field.SetValue(this, Convert.ChangeType(value, field.FieldType));
        }
    }
}
