using System.Collections.Generic;
using System.Windows.Forms;
using CarExchangeStorageLib;
using Xunit;

namespace RallaRix.Tests
{
    public class Smoke
    {
        [Fact]
        public void Iso15765WriteHelperWrites()
        {
            var helper = Support.Connect<EcuIso15765Writer.Iso15765WriteHelper>(ECUHelper.ECUType.M7_9_8);
            string file = Support.File(0xD0000, out byte[] data);
            var storages = new List<IExchangeStorage>();
            bool ok = false;
            var seen = Support.Answer(() => ok = helper.GenerateWriteSequence(ref storages, data, file), Support.Press(DialogResult.Yes));
            Assert.True(ok);
            Assert.Equal(new[] { Support.Text(7286) }, seen);
            var xml = Support.Xml(storages);
            var req = Support.Requests(xml);
            Assert.Contains("36:" + Support.Hex(data, 0xA0000, 254), req);
        }
    }
}
