/*
 * Exposes two static, program-wide objects, one per named worker, for locking.
 */
namespace Check24Connector.C24Tools
{
    static class Semaphore
    {
        public static object WorkerExportArtikel = new object();
        public static object WorkerImportBestellungen = new object();
    }
}
