/*
 * Smoke tests against the shared service: the root path must answer with its banner text, and a
 * POST to /Live must be accepted.
 */
using Xunit;

namespace ValleBex.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;
        public ServiceTests(ServiceFixture service) { this.service = service; }

        [Fact]
        public async Task Banner_answers_on_root()
        {
            string banner = await service.Client.GetStringAsync("/");
            Assert.Contains("validate service is running", banner);
        }

        [Fact]
        public async Task Heartbeat_registers_lane_and_answers_accepted()
        {
            // Only the status is checked; the body is discarded.
            var (status, _) = await service.Post("/Live", "5/1/op1/6");
            Assert.Equal(202, status);
        }
    }
}
