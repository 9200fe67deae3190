// Stand-in for the Unity Services user-reporting cloud service (not its code): it keeps the
// ongoing report and "sends" it by writing it as JSON into persistentDataPath/UserReports/, then
// answers success. The screenshot is not drawn: its requested size is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.UserReporting.Client;
using UnityEngine;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.UserReporting.Client
{
    public enum MetricsGatheringMode { Legacy }

    public class UserReportingClientConfiguration
    {
        public UserReportingClientConfiguration(int maximumEventCount, int maximumMeasureCount, int framesPerMeasure,
            int maximumScreenshotCount, MetricsGatheringMode metricsGatheringMode) { }
    }
}

namespace Unity.Services.UserReporting
{
    public class UserReportingService
    {
        class Report
        {
            public string Summary { get; set; }
            public string Description { get; set; }
            public Dictionary<string, string> Dimensions { get; } = new Dictionary<string, string>();
            public List<(string title, string fileName, byte[] data, string mediaType)> Attachments { get; } =
                new List<(string, string, byte[], string)>();
            public int[] Screenshot { get; set; }
        }

        Report m_Report;

        public static UserReportingService Instance { get; } = new UserReportingService();

        Report Ongoing => m_Report ?? (m_Report = new Report());

        public void Configure(UserReportingClientConfiguration configuration) { }

        public void TakeScreenshot(int maximumWidth, int maximumHeight, object source) =>
            Ongoing.Screenshot = new[] { maximumWidth, maximumHeight };

        /// <summary>
        /// Starts the ongoing report, keeping what was already added to it.
        /// </summary>
        public void CreateNewUserReport() => _ = Ongoing;

        public void AddAttachmentToReport(string title, string fileName, byte[] data, string mediaType) =>
            Ongoing.Attachments.Add((title, fileName, data, mediaType));

        public void SetReportSummary(string summary) => Ongoing.Summary = summary;
        public void SetReportDescription(string description) => Ongoing.Description = description;
        public void AddDimensionValue(string dimension, string value) => Ongoing.Dimensions[dimension] = value;

        public void SendUserReport(Action<float> progressUpdate, Action<bool> result)
        {
            var report = Ongoing;
            string folder = Path.Combine(Application.persistentDataPath, "UserReports");
            Directory.CreateDirectory(folder);
            string json = JsonSerializer.Serialize(new
            {
                summary = report.Summary,
                description = report.Description,
                dimensions = report.Dimensions,
                attachments = report.Attachments.Select(a => new { a.title, a.fileName, a.mediaType, size = a.data.Length }),
                screenshot = report.Screenshot == null ? null : new { width = report.Screenshot[0], height = report.Screenshot[1] }
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(folder, $"report-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json"), json);
            progressUpdate(1f);
            result(true);
        }

        public void ClearOngoingReport() => m_Report = null;
    }
}
