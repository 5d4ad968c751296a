using System.Linq;
using Common.Interfaces.Enums;
using Cores.Core.Aud;
using Stubs.Hardware;
using Xunit;

namespace Cores.Core.Tests
{
    public class TransducerManagerTests
    {
        [Fact]
        public void LoadsDescriptors()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config))
            {
                var ids = manager.Transducers.Select(t => t.Id).ToList();
                Assert.Equal(new[] { "DD45", "IP30", "BC81", "BC81-FH", "FF", "FFAmp", "TDH39", "TDH49", "TDH50", "HDA200", "BC71", "BC71-FH" }, ids);
            }
        }
    }
}
