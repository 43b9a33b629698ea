// Tests of the rules the launcher rests on that need neither the server nor a window: reply parsing,
// dates, download progress, the locked list and the log ring buffer.
using System.Text.Json;
using AllaTor;
using AllaTor.API;
using AllaTor.Util;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        // JsonElementHelper.GetProperty: a JSON string or raw number parses; a missing or unparsable value gives the fallback.
        [Theory]
        [InlineData("{\"v\":\"42\"}", true, 42)]
        [InlineData("{\"v\":42}", true, 42)]
        [InlineData("{\"v\":\"4x\"}", false, 7)]
        [InlineData("{}", false, 7)]
        public void GetProperty_parses_or_falls_back(string json, bool found, int value)
        {
            using var doc = JsonDocument.Parse(json);
            Assert.Equal(found, new JsonElementHelper(doc.RootElement).GetProperty("v", out int result, 7));
            Assert.Equal(value, result);
        }

        const string GoodFileInfo = "{\"base_url\":\"http://h/f/\",\"install_forlder_name\":\"G\",\"file_possessed\":\"m\"," +
            "\"file_data\":[{\"id\":1,\"file_size\":3,\"dest_path\":\"a\",\"md5\":\"00\\r\\n\"},{\"id\":2,\"file_size\":4,\"dest_path\":\"b\",\"md5\":\"11\"}]," +
            "\"file_delta\":{\"update\":[{\"id\":1,\"diff_vid\":1,\"diff_file_size\":2,\"previous_file_size\":2,\"diff_md5\":\"d\",\"previous_md5\":\"p\"}]," +
            "\"addition\":[{\"id\":2}],\"remove\":[{\"file_name\":\"old\"}]}}";

        // GameFileInfoResult: a whole reply fills the file list and its deltas; a bad reply is rejected as a whole.
        [Theory]
        [InlineData(null, null)]
        [InlineData("\"base_url\":\"http://h/f/\",", "")]
        [InlineData("\"file_size\":4", "\"file_size\":0")]
        [InlineData("\"update\":[{\"id\":1,", "\"update\":[{\"id\":9,")]
        public void GameFileInfo_reply_is_taken_whole_or_rejected(string? replace, string? with)
        {
            using var doc = JsonDocument.Parse(replace == null ? GoodFileInfo : GoodFileInfo.Replace(replace, with));
            var result = new GameFileInfoResult();
            if (replace != null)
            {
                Assert.Throws<ExceptionInvalidJsonParam>(() => result.ParseToResult(doc));
                Assert.Empty(result.GameData.fileInfos);
                return;
            }
            result.ParseToResult(doc);
            var data = result.GameData;
            Assert.Equal("http://h/f/1/1", data.GetFullUrl(data.update.Single()));
            Assert.Equal(("00", 2L, "p"), (data.fileInfos[0].MD5, data.update[0].DiffFileSize, data.update[0].PreviousMD5));
            Assert.Equal(("b", "old"), (data.additional.Single().Dest, data.remove.Single().Path));
        }

        // DownloadProgress: the finish callback fires once on reaching the size; Reset takes the bytes back out of the total.
        [Fact]
        public void DownloadProgress_finishes_once_and_resets_the_total()
        {
            var container = new DownloadProgressContainer();
            int finished = 0;
            var a = new DownloadProgress(100, container, _ => finished++);
            var b = new DownloadProgress(300, container);
            a.AddProgress(60);
            b.AddProgress(40);
            Assert.Equal(25.0, container.ProgressPer);
            a.AddProgress(40);
            b.Reset();
            Assert.Equal((1, 100L, false), (finished, container.Progress, container.IsFinish));
            b.AddProgress(300);
            Assert.Equal((1, 100.0, true), (finished, container.ProgressPer, container.IsFinish));
        }

        // Reply values that don't parse: a URL reply without a usable "result" is an error; a version part
        // that is not a number makes Version.TryParse false and the version check reply invalid.
        [Fact]
        public void Reply_values_that_do_not_parse_count_as_errors()
        {
            using var url = JsonDocument.Parse("{\"url\":\"http://h/dlc\"}");
            var result = new GetUrlResult();
            result.ParseToResult(url);
            Assert.True(result.IsError);
            Assert.True(AllaTor.API.Version.TryParse("1.2.3", null, out var version) && version.ToString() == "1.2.3.0");
            Assert.False(AllaTor.API.Version.TryParse("1.x", null, out _));
            using var badVersion = JsonDocument.Parse("{\"version\":\"\"}");
            Assert.Throws<ExceptionInvalidJsonParam>(() => new VersionCheckResult().ParseToResult(badVersion));
        }

        // GetPropertyUtc: a time with an offset is converted to UTC; one without is taken as UTC as it stands.
        [Theory]
        [InlineData("2026-01-02T03:04:05+09:00", "2026-01-01T18:04:05")]
        [InlineData("2026-01-02T03:04:05", "2026-01-02T03:04:05")]
        public void Dates_are_read_as_utc(string text, string utc)
        {
            using var doc = JsonDocument.Parse($"{{\"d\":\"{text}\"}}");
            var zone = System.Environment.GetEnvironmentVariable("TZ");
            System.Environment.SetEnvironmentVariable("TZ", "America/New_York"); // a local zone that is not UTC
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.True(new JsonElementHelper(doc.RootElement).GetPropertyUtc("d", out DateTime value));
                Assert.Equal((DateTime.Parse(utc), DateTimeKind.Utc), (value, value.Kind));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        // ThreadSafeList: a call that throws (index out of range, a throwing predicate or action) leaves the list usable.
        [Fact]
        public void ThreadSafeList_stays_usable_after_a_call_throws()
        {
            var list = new ThreadSafeList<int>();
            list.Add(1);
            Predicate<int> bad = _ => throw new InvalidOperationException();
            void Throws(Action call)
            {
                Assert.ThrowsAny<Exception>(call);
                Assert.True(Task.Run(() => list.Count).Wait(2000), "the list stayed locked");
            }
            Throws(() => _ = list[5]);
            Throws(() => list.Find(bad));
            Throws(() => list.FindIndex(bad));
            Throws(() => list.RemoveAll(bad));
            Throws(() => list.ForEach(_ => throw new InvalidOperationException()));
            Throws(() => list.ForEachAsync(_ => throw new InvalidOperationException()).Wait());
            Assert.Equal(1, list.Count);
        }

        // LineStringBuffer: lines come out oldest first, and a full ring drops the oldest line.
        [Fact]
        public void LineStringBuffer_keeps_the_newest_lines_in_order()
        {
            var ring = new LineStringBuffer(3);
            ring.AddString("a");
            ring.AddString("b");
            Assert.Equal("a\nb\n", ring.ToString().Replace("\r", ""));
            ring.AddString("c");
            ring.AddString("d");
            Assert.Equal("b\nc\nd\n", ring.ToString().Replace("\r", ""));
        }
    }
}
