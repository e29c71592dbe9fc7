/*
 * Checks three things about ShopConnectorMarktplatz. On an empty database it creates the
 * marketplace with a warehouse, a price list and its two mpm tables. A second call returns the
 * same marketplace. If the assigned warehouse has been deleted, it falls back to the original one.
 */
using Check24Connector.C24Settings;
using Xunit;

namespace Check24Connector.Tests
{
    public class MarktplatzTests : DatenbankTest
    {
        [Fact]
        public void ShopConnectorMarktplatzLegtAnUndFindetWieder()
        {
            var erster = C24Tools.Tools.ShopConnectorMarktplatz();
            Assert.True(erster.Id > 0 && erster.LagerId > 0 && erster.PreislisteId > 0);
            // Both table names end in the marketplace id padded to five digits.
            Assert.Equal(2L, Wert<long>("select count(*) from pg_tables where schemaname = 'mpm' and tablename in (@m, @t)",
                new { m = "marktplaetze_matching_" + erster.Id.ToString("00000"), t = "marktplaetze_temp_" + erster.Id.ToString("00000") }));

            var zweiter = C24Tools.Tools.ShopConnectorMarktplatz();
            Assert.Equal((erster.Id, erster.LagerId, erster.PreislisteId), (zweiter.Id, zweiter.LagerId, zweiter.PreislisteId));

            // Das zugeordnete Lager wurde gelöscht: das Master-Lager wird wieder genommen, kein neues angelegt
            long anderesLager = Wert<long>("insert into std.lager (name) values ('anderes') returning id");
            Sql("update std.marktplaetze set id_lager = @anderesLager", new { anderesLager });
            Sql("delete from std.lager where id = @anderesLager", new { anderesLager });

            // The original warehouse is assigned again and stored, and no second warehouse with
            // the module's import key appears.
            Assert.Equal(erster.LagerId, C24Tools.Tools.ShopConnectorMarktplatz().LagerId);
            Assert.Equal(erster.LagerId, Wert<long>("select id_lager from std.marktplaetze"));
            Assert.Equal(1L, Wert<long>("select count(*) from std.lager where import_kennung = @k", new { k = Settings.ModulKennungOptionen }));
        }
    }
}
