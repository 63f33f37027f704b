/*
 * Command-line front end for DecryptClient. The first argument picks decrypt, mac or swipe, the
 * remaining arguments fill the matching request, and the answer's fields are printed. The exit
 * code is 0 when a call returned, 1 when the command word is unknown or missing and the usage text
 * was printed, and 2 when the client threw, with its message printed.
 */
namespace DecryptExample
{
    using System;
    using DecryptService;

    /// <summary>
    /// Runs one DecryptClient call from the command line and prints what it returns:
    ///   decrypt KSN HEXDATA [Data|Pin]
    ///   mac     KSN HEXDATA [DUKPT|Fixed|IKS]
    ///   swipe   KSN TRACK1HEX [TRACK2HEX [TRACK3HEX [MAGNEPRINTHEX]]]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Missing positions read as an empty string instead of throwing, so every optional
            // argument can be read without a length check.
            string Arg(int i) => args.Length > i ? args[i] : "";
            DecryptClient client = new DecryptClient();
            try
            {
                return Run(client, Arg);
            }
            catch (Exception ex)
            {
                Console.WriteLine("DecryptClient failed: " + ex.Message);
                return 2;
            }
        }

        static int Run(DecryptClient client, Func<int, string> Arg)
        {
            // ToLowerInvariant makes the command word case-insensitive, so "SWIPE" works too; an
            // empty first argument falls through to the usage text.
            switch (Arg(0).ToLowerInvariant())
            {
                case "decrypt":
                    KeyVariantEnum keyType;
                    // An empty fourth argument selects Data; the name is matched ignoring case, so
                    // "pin" selects Pin.
                    Enum.TryParse(Arg(3) == "" ? "Data" : Arg(3), true, out keyType);
                    DecryptResponse decrypted = client.DecryptData(new DecryptRequest { KSN = Arg(1), EncryptedData = Arg(2), KeyType = keyType });
                    Console.WriteLine("DecryptedData: " + decrypted.DecryptedData);
                    return 0;
                case "mac":
                    KeyDerivationEnum derivation;
                    // Same scheme as decrypt, with DUKPT as the default derivation when no fourth
                    // argument is given.
                    Enum.TryParse(Arg(3) == "" ? "DUKPT" : Arg(3), true, out derivation);
                    GenerateMACResponse mac = client.GenerateMac(new GenerateMacRequest { KSN = Arg(1), DataToMAC = Arg(2), KeyDerivationType = derivation });
                    Console.WriteLine("MACedString: " + mac.MACedString);
                    return 0;
                case "swipe":
                    // Track2, Track3 and MagnePrint are sent as empty strings when their arguments
                    // are not given.
                    DecryptCardSwipeResponse swipe = client.DecryptCardSwipe(new DecryptCardSwipeRequest
                    {
                        EncryptedCardSwipe = new EncryptedCardSwipe { KSN = Arg(1), Track1 = Arg(2), Track2 = Arg(3), Track3 = Arg(4), MagnePrint = Arg(5) }
                    });
                    DecryptedCardSwipe clear = swipe.DecryptedCardSwipe;
                    // Trailing '\0' characters are trimmed from each decrypted track before
                    // printing; MagnePrint is printed as returned.
                    Console.WriteLine("Track1: " + clear.Track1.TrimEnd('\0'));
                    Console.WriteLine("Track2: " + clear.Track2.TrimEnd('\0'));
                    Console.WriteLine("Track3: " + clear.Track3.TrimEnd('\0'));
                    Console.WriteLine("MagnePrint: " + clear.MagnePrint);
                    return 0;
            }
            Console.WriteLine("usage: decrypt KSN HEXDATA [Data|Pin] | mac KSN HEXDATA [DUKPT|Fixed|IKS] | swipe KSN TRACK1HEX [TRACK2HEX [TRACK3HEX [MAGNEPRINTHEX]]]");
            return 1;
        }
    }
}
