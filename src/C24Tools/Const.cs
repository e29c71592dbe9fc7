/*
 * Holds one compile-time string constant visible only within this assembly.
 */
namespace Check24Connector.C24Tools
{
    internal static class Const
    {
        #region Public Constants

        public const string MARKTPLATZKENNUNG = "check24Connector";

        #endregion
    }
}
