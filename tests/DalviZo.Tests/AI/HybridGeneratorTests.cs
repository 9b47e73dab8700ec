using System;
using System.IO;
using System.Linq;
using System.Threading;
using DalviZo.AI;
using DalviZo.Data;
using DalviZo.Tests.Components;
using Xunit;

namespace DalviZo.Tests.AI
{
    [Collection("Global")]
    public class HybridGeneratorTests
    {
        private static HybridGenerator.GenerationResult Generate(string prompt, GenerationMode mode, RateLimiter limiter = null,
            ResponseCache cache = null, string keyFile = null, decimal maxCost = 1.0m)
        {
            var server = Stand.Server; // every provider call goes to the stand-in
            var req = new HybridGenerator.GenerationRequest
            {
                UserPrompt = prompt, Provider = ProviderId.OpenAI, Mode = mode, MaxCostUSD = maxCost,
                KeyFilePath = keyFile ?? Stand.KeyFile,
            };
            return new HybridGenerator(limiter ?? new RateLimiter(), cache ?? new ResponseCache(), cache != null)
                .GenerateAsync(req, CancellationToken.None).Result;
        }

        [Fact]
        public void StructuredSyntaxTakesTheFastPathOnlyWithATemplateAndAStoreyCount()
        {
            var fast = Generate("Office, 5F, 4x3", GenerationMode.Hybrid);
            Assert.StartsWith("Structured syntax detected", fast.Logs[0]);
            Assert.False(fast.UsedLLM);

            // RC is a structure code, not a template; "5 floors" is no storey token: both go to the extractor.
            foreach (var prompt in new[] { "RC, 5F, 30m x 24m", "Office, 5 floors, 4x3" })
            {
                var r = Generate(prompt, GenerationMode.Hybrid);
                Assert.StartsWith("Stage 1: extracted", r.Logs[0]);
                Assert.Contains("Stage 1 sufficient. Using rule-only path.", r.Logs);
                Assert.Equal(6, r.Data.Levels.Count);
            }
        }

        [Fact]
        public void SanitizerLeavesNamesOut()
        {
            var data = new BuildingData();
            data.Metadata.Project_Name = "Harbour Tower";
            data.Metadata.Building_Name = "Tower B";
            data.Metadata.Client_Name = "Acme Estates";
            data.Metadata.Project_Code = "PRJ-0042";
            data.Metadata.Structure_Type = "RC";
            data.Metadata.Stories_Above = 12;

            var json = PromptSanitizer.ToJsonForPrompt(PromptSanitizer.Sanitize(data));

            Assert.Contains("\"StructureType\":\"RC\"", json);
            Assert.Contains("\"StoriesAbove\":12", json);
            foreach (var secret in new[] { "Harbour", "Tower B", "Acme", "PRJ-0042" })
                Assert.DoesNotContain(secret, json);
        }

        [Fact]
        public void ACachedReplyIsUsedWithoutARequestUntilItExpires()
        {
            Stand.Reply(Stand.Building);
            var cache = new ResponseCache(ttl: TimeSpan.FromMilliseconds(300));
            int before = Stand.Server.RequestCount;

            var first = Generate("A school with a big gym", GenerationMode.LLMOnly, cache: cache);
            var second = Generate("A school with a big gym", GenerationMode.LLMOnly, cache: cache);

            Assert.True(first.Success && !first.CacheHit);
            Assert.True(second.Success && second.CacheHit);
            Assert.Equal(before + 1, Stand.Server.RequestCount);

            Thread.Sleep(400);
            var third = Generate("A school with a big gym", GenerationMode.LLMOnly, cache: cache);
            Assert.False(third.CacheHit);
            Assert.Equal(before + 2, Stand.Server.RequestCount);
        }

        [Fact]
        public void PromptsThatDifferOnlyInTheirSpansGetTheirOwnRepliesFromTheCache()
        {
            var cache = new ResponseCache();
            Stand.Reply(Stand.Building);
            var first = Generate("A 2-storey steel office with 6 m bays", GenerationMode.LLMOnly, cache: cache);
            Stand.Reply(Stand.Building.Replace("\"Span\":6000", "\"Span\":9000"));
            var second = Generate("A 2-storey steel office with 9 m bays", GenerationMode.LLMOnly, cache: cache);

            Assert.True(first.Success && second.Success);
            Assert.Equal(new[] { 0.0, 6000, 6000 }, first.Data.Grids.Where(g => g.Axis == "X").Select(g => g.Span));
            Assert.Equal(new[] { 0.0, 9000, 9000 }, second.Data.Grids.Where(g => g.Axis == "X").Select(g => g.Span));
        }

        [Fact]
        public void RateAndCostLimitsRefuseBeforeAnyRequest()
        {
            var perMinute = new RateLimiter { MaxPerMinute = 2 };
            perMinute.CheckAndRecord(0.1m);
            perMinute.CheckAndRecord(0.1m);
            Assert.Throws<RateLimitException>(() => perMinute.CheckAndRecord(0.1m));

            var session = new RateLimiter { MaxSessionCostUSD = 1.0m };
            session.CheckAndRecord(0.6m);
            Assert.Throws<CostLimitException>(() => session.CheckAndRecord(0.6m));
            session.CheckAndRecord(0.3m); // the refused call was not counted
            Assert.Equal(0.9m, session.SessionCumulativeCostUSD);

            int before = Stand.Server.RequestCount;
            Assert.StartsWith("Rate limit: Per-minute", Generate("A steel office", GenerationMode.LLMOnly, perMinute).ErrorMessage);
            Assert.StartsWith("Cost limit: Session cost limit", Generate("A steel office", GenerationMode.LLMOnly, session).ErrorMessage);
            Assert.StartsWith("Estimated cost $", Generate("A steel office", GenerationMode.LLMOnly, maxCost: 0.001m).ErrorMessage);
            Assert.Equal(before, Stand.Server.RequestCount);
        }
    }
}
