/*
 * Checks that the service started by the shared fixture answers a remote call, with IsStandalone
 * expected to report false.
 */
using Xunit;

namespace StorageUtilSrv.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture m_service;

        public ServiceTests(ServiceFixture service)
        {
            m_service = service;
        }

        [Fact]
        public void StartedServiceAnswersOverTcp()
        {
            Assert.False(m_service.StorageMgr.IsStandalone());
        }
    }
}
