namespace Box.OutLook_AddIn
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// InternalSupportedCultures
    /// </summary>
    internal static class InternalLocalization
    {
        /// <summary>
        /// currentCultureToCurrentUICulture
        /// </summary>
        private static readonly Dictionary<int, int> currentCultureToCurrentUICulture;

        /// <summary>
        /// Initializes static members of the <see cref="InternalLocalization" /> class.
        /// </summary>
        static InternalLocalization()
        {
            // Built once when the class is first used and never changed afterwards, so lookups
            // need no locking.
            currentCultureToCurrentUICulture = GetCultureMappings();
        }
        
        /// <summary>
        /// Sets thread ui culture
        /// </summary>
        /// <param name="thread">Thread</param>
        internal static void SetThreadUICulture(Thread thread)
        {
            // Only cultures listed in the mapping change the UI culture; any other regional
            // setting leaves the current UI culture untouched. The second test skips the
            // assignment when the UI culture already matches.
            if (currentCultureToCurrentUICulture.TryGetValue(thread.CurrentCulture.LCID, out int supportedUICultureLcid)
                && thread.CurrentUICulture.LCID != supportedUICultureLcid)
            {
                // Creating a CultureInfo from an LCID throws if the number is not a known culture,
                // so every value in the mapping must be a valid LCID.
                thread.CurrentUICulture = new CultureInfo(supportedUICultureLcid);
            }
        }

        /// <summary>
        /// Get cultures mappings.
        /// </summary>
        /// <returns>return new dictionary as dictionary {currentCulture, currentUICulture} </returns>
        private static Dictionary<int, int> GetCultureMappings()
        {
            // Map all cultures to their corresponding supported culture.
            return new Dictionary<int, int>
            {
                { LCID.deAT, LCID.deDE },
                { LCID.deDE, LCID.deDE },
                { LCID.enBZ, LCID.esES },
                { LCID.esAR, LCID.esES },
                { LCID.esCL, LCID.esES },
                { LCID.esCO, LCID.esES },
                { LCID.esCR, LCID.esES },
                { LCID.esEC, LCID.esES },
                { LCID.esES, LCID.esES },
                { LCID.esGT, LCID.esES },
                { LCID.esHN, LCID.esES },
                { LCID.esNI, LCID.esES },
                { LCID.esPA, LCID.esES },
                { LCID.esPE, LCID.esES },
                { LCID.esPR, LCID.esES },
                { LCID.esPY, LCID.esES },
                { LCID.esSV, LCID.esES },
                { LCID.esUY, LCID.esES },
                { LCID.esVE, LCID.esES },
                { LCID.fiFI, LCID.fiFI },
                { LCID.frFR, LCID.frFR },
                { LCID.itIT, LCID.itIT },
                { LCID.jaJP, LCID.jaJP },
                { LCID.koKR, LCID.koKR },
                { LCID.nlNL, LCID.nlNL },
                { LCID.ptBR, LCID.ptBR },
                { LCID.ruRU, LCID.ruRU },
                { LCID.svSE, LCID.svSE },
                { LCID.zhCN, LCID.zhCN },
                { LCID.zhHK, LCID.zhTW },
                { LCID.zhSG, LCID.zhCN },
                { LCID.zhTW, LCID.zhTW },
            };
        }

        /// <summary>
        /// Supported languages LCIDs.
        /// </summary>
        private static class LCID
        {
            /// <summary>
            /// German (Austria)
            /// </summary>
            internal const int deAT = 3079;

            /// <summary>
            /// German (Germany)
            /// </summary>
            internal const int deDE = 1031;

            /// <summary>
            /// English (Belize)
            /// </summary>
            internal const int enBZ = 10249;

            /// <summary>
            /// Spanish (Argentina)
            /// </summary>
            internal const int esAR = 11274;

            /// <summary>
            /// Spanish (Chile)
            /// </summary>
            internal const int esCL = 13322;

            /// <summary>
            /// Spanish (Colombia)
            /// </summary>
            internal const int esCO = 9226;

            /// <summary>
            /// Spanish (Costa Rica)
            /// </summary>
            internal const int esCR = 5130;

            /// <summary>
            /// Spanish (Ecuador)
            /// </summary>
            internal const int esEC = 12298;

            /// <summary>
            /// Spanish (Spain)
            /// </summary>
            internal const int esES = 3082;

            /// <summary>
            /// Spanish (Guatemala)
            /// </summary>
            internal const int esGT = 4106;

            /// <summary>
            /// Spanish (Honduras)
            /// </summary>
            internal const int esHN = 18442;

            /// <summary>
            /// Spanish (Nicaragua)
            /// </summary>
            internal const int esNI = 19466;

            /// <summary>
            /// Spanish (Panama)
            /// </summary>
            internal const int esPA = 6154;

            /// <summary>
            /// Spanish (Peru)
            /// </summary>
            internal const int esPE = 10250;

            /// <summary>
            /// Spanish (Puerto Rico)
            /// </summary>
            internal const int esPR = 20490;

            /// <summary>
            /// Spanish (Paraguay)
            /// </summary>
            internal const int esPY = 15370;

            /// <summary>
            /// Spanish (El Salvador)
            /// </summary>
            internal const int esSV = 17418;

            /// <summary>
            /// Spanish (Uruguay)
            /// </summary>
            internal const int esUY = 14346;

            /// <summary>
            /// Spanish (Venezuela)
            /// </summary>
            internal const int esVE = 8202;

            /// <summary>
            /// Finnish (Finland)
            /// </summary>
            internal const int fiFI = 1035;

            /// <summary>
            /// French (France)
            /// </summary>
            internal const int frFR = 1036;

            /// <summary>
            /// Italian (Italy)
            /// </summary>
            internal const int itIT = 1040;

            /// <summary>
            /// Japanese (Japan)
            /// </summary>
            internal const int jaJP = 1041;

            /// <summary>
            /// Korean (Korea)
            /// </summary>
            internal const int koKR = 1042;

            /// <summary>
            /// Dutch (The Netherlands)
            /// </summary>
            internal const int nlNL = 1043;

            /// <summary>
            /// Portuguese (Brazil)
            /// </summary>
            internal const int ptBR = 1046;

            /// <summary>
            /// Russian (Russia)
            /// </summary>
            internal const int ruRU = 1049;

            /// <summary>
            /// Swedish (Sweden)
            /// </summary>
            internal const int svSE = 1053;

            /// <summary>
            /// Chinese (Simplified, PRC)
            /// </summary>
            internal const int zhCN = 2052;

            /// <summary>
            /// Chinese (Hong Kong S.A.R.)
            /// </summary>
            internal const int zhHK = 3076;

            /// <summary>
            /// Chinese (Simplified, Singapore)
            /// </summary>
            internal const int zhSG = 4100;

            /// <summary>
            /// Chinese (Traditional, Taiwan)
            /// </summary>
            internal const int zhTW = 1028;
        }
    }
}
