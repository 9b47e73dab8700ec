using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DalviZo.AI;
using DalviZo.Security;
using DalviZo.Tests.Components;
using Xunit;

namespace DalviZo.Tests.AI
{
    [Collection("Global")]
    public class MbpKeyFileTests
    {
        [Fact]
        public void KeysRoundTripEncryptedAndAnotherUsersFileIsRefused()
        {
            var path = Path.Combine(Path.GetTempPath(), $"dalvizo-key-{Guid.NewGuid():N}.mbpkey");
            var data = MbpKeyData.CreateNew();
            data.Keys["Gemini"] = "AIzaRoundTrip0123456789abcdef";
            try
            {
                MbpKeyFile.Save(path, data);
                Assert.Equal("AIzaRoundTrip0123456789abcdef", MbpKeyFile.Load(path).Keys["Gemini"]);
                Assert.Equal("AIzaRoundTrip0123456789abcdef", MbpKeyFile.ResolveProviderKey(path, "Gemini"));
                Assert.DoesNotContain("AIzaRoundTrip", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            }
            finally
            {
                File.Delete(path);
            }

            // Saved by MbpKeyFile under another user's profile (another DPAPI key).
            var other = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AI", "other-user.mbpkey");
            Assert.Throws<CryptographicException>(() => MbpKeyFile.Load(other));

            var server = Stand.Server;
            int before = server.RequestCount;
            var result = new HybridGenerator(new RateLimiter(), null).GenerateAsync(new HybridGenerator.GenerationRequest
            {
                UserPrompt = "A steel office", Provider = ProviderId.Anthropic, Mode = GenerationMode.LLMOnly, KeyFilePath = other,
            }, CancellationToken.None).Result;
            Assert.Equal("Cannot decrypt .mbpkey. The file may be created on another machine or user account.", result.ErrorMessage);
            Assert.Equal(before, server.RequestCount);
        }
    }
}
