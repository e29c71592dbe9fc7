/*
 * Holds C# source fragments that open and close a public class named Script. Code placed between a
 * header and its matching footer becomes either class members or, for the export feed, the body of
 * BearbeiteArtikel, and it can call a Log helper that appends text to LogMsg.
 */
using System;
using System.Data.Common;

namespace Check24Connector.C24Tools
{
    internal static class Skripte
    {
        /// <summary>
        /// HEADER only opens the class and FOOTER closes it, so any text placed between them must
        /// be member declarations.
        /// </summary>
        const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";        
        const string FOOTER = @"
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";
        /// <summary>
        /// The method stays open here, so inserted text is its body, with zaehler, y42Artikel and
        /// check24Artikel in scope.
        /// </summary>
        public const string HEADER_EXPORTFEED = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public Check24Connector.Models.Check24Artikel BearbeiteArtikel(int zaehler,  y42Tools.Models.Std.Artikel y42Artikel, Check24Connector.Models.Check24Artikel check24Artikel)
                {
";
        /// <summary>
        /// The footer returns check24Artikel, so a script changes the object or reassigns the
        /// parameter instead of writing its own return.
        /// </summary>
        public const string FOOTER_EXPORTFEED = @"
                    return check24Artikel;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";
    }
}
