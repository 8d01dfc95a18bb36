using System.Threading.Tasks;
using Xunit;

namespace Velletra.LiveRoomSystem.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public async Task Connects_and_reaches_live()
        {
            using var room = new TestRoom();
            var rs = await room.Join("ann");
            Assert.Equal("ann", rs.Comm.LocalCommUser.Value.Id);
        }
    }
}
