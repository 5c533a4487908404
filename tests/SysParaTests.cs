/*
 * Checks the system parameter manager against the fixture database. Saved values read back, and an
 * unknown code adds no row. The registration row round-trips, and the schema-update stamp is empty
 * until written.
 */
using System.Collections.Generic;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.SqlServer;
using Xunit;

namespace Backend.Tests
{
    // System parameters, the registration row, the schema-update stamp.
    public class SysParaTests : IClassFixture<DatabaseFixture>
    {
        readonly SysParaManager manager = new SysParaManager();

        public SysParaTests(DatabaseFixture db) { }

        [Fact]
        public void SavedParameterIsReadBackAndUnknownCodeAddsNoRow()
        {
            manager.Save(new SysPara { Code = "TryPwdTimes", Value = "7" });
            // Saving an unknown code neither throws nor adds a row, as the ContainsKey check below
            // shows.
            manager.Save(new SysPara { Code = "NoSuchCode", Value = "x" });

            Dictionary<string, object> all = manager.GetAll();
            Assert.Equal("7", all["TryPwdTimes"].ToString());
            Assert.False(all.ContainsKey("NoSuchCode"));
            SysPara para = manager.GetAllPara().Single(p => p.Code == "TryPwdTimes");
            Assert.Equal("7", para.Value);
            // The known code also comes back with a non-empty name.
            Assert.False(string.IsNullOrEmpty(para.Name));
        }

        [Fact]
        public void RegistrationRowRoundTrips()
        {
            manager.Register(new Register { RegisterNo = "R-2026-01", UserQty = 25, EffectDate = "2027-12-31" });

            Register reg = manager.GetRegister();
            Assert.Equal("R-2026-01", reg.RegisterNo);
            Assert.Equal(25, reg.UserQty);
            Assert.Equal("2027-12-31", reg.EffectDate);
        }

        [Fact]
        public void SchemaUpdateStampIsEmptyUntilSet()
        {
            // Before it is set, the stamp reads as an empty string, not null.
            Assert.Equal("", manager.GetLastUpdateSqlDate());
            manager.SetLastUpdateSqlDate("2026-12-13 10:00:00");
            Assert.Equal("2026-12-13 10:00:00", manager.GetLastUpdateSqlDate());
        }
    }
}
