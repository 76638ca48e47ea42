using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class PoliciesTests
    {
        [Fact]
        public void AddedPolicyIsReadBackByANewInstance()
        {
            using (new DataFolder())
            {
                Policies policies = new Policies();
                policies.Begin();
                Assert.Equal(1, policies.AddPolicy("Servers"));
                policies.Commit();

                Policies again = new Policies();
                string guid = again.PolicyNameExists("Servers");
                Assert.False(string.IsNullOrEmpty(guid));
                Assert.Equal("Servers", again.PolicyIdExists(guid));
                Assert.Equal("General control", again.PolicyIdExists("6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b"));
            }
        }
    }
}
