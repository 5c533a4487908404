using Pelleren.SqlServer;
using Xunit;

namespace Backend.Tests
{
    // J01-J06: keys and document numbers, helpers, org scope, Chinese input codes, system-column defaults.
    public class SharedPlumbingTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;

        public SharedPlumbingTests(DatabaseFixture db) { this.db = db; }

        [Fact]
        public void ChineseInputCodes()
        {
            Assert.Equal("ZHONGGUOren2", SqlCommon.GetPinyin("中国ren2"));
            Assert.Equal("KL", SqlCommon.GetWBCode("中国", 0).ToUpper());
        }
    }
}
