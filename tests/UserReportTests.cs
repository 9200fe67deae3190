/*
 * Opens the bug-report scene from GSPro and checks submit and cancel. OpenReport wraps the
 * registered UserReporting scene builder. After building the scene, the wrapper puts a listener
 * that logs a marker on the manager's private userReportSubmitting event, so tests can tell
 * whether the event fired. Reports are read back as JSON files from the UserReports folder under
 * the app's data path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

/// <summary>
/// The bug report: the GSPro scene's report button and the additive "UserReporting" scene.
/// </summary>
public class UserReportTests
{
    static App OpenReport()
    {
        var app = new App("GSPro");
        // The scene's saved submitting event, with a listener set in the inspector.
        var builders = (Dictionary<string, Action>)App.GetStatic(typeof(Engine), "s_Builders");
        var build = builders["UserReporting"];
        Engine.RegisterScene("UserReporting", () =>
        {
            build();
            var submitting = new UnityEvent();
            submitting.AddListener(() => Debug.Log("userReportSubmitting"));
            typeof(UserReportingManager).GetField("userReportSubmitting", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(App.Find<UserReportingManager>("UserReportingManager"), submitting);
        });
        app.Do("click reportButton");
        // A second click must not load a second copy, since exactly one UserReportingManager is
        // asserted below. The window is 750 by 450 while the report is open.
        app.Do("click reportButton");
        app.Until(() => GameObject.Find("UserReportingManager") != null, what: "report scene");
        app.Frames(0.6);
        Assert.Single(Engine.Objects(), o => o.name == "UserReportingManager");
        Assert.Equal((750, 450), (Screen.width, Screen.height));
        return app;
    }

    static string ReportFolder(App app) => Path.Combine(app.DataPath, "UserReports");

    [Fact]
    public void SubmitSendsTheReportWithTheLogsThenCloses()
    {
        using var app = OpenReport();
        app.Do("type emailInput golfer@example.com");
        app.Do("type descriptionInput The shot went missing");
        app.Do("click submitButton");
        Assert.True(App.Object("successPopup").activeSelf);
        Assert.Contains("userReportSubmitting", app.Log());

        // The email typed becomes both the summary and the User dimension, and Player.log must be
        // attached with a size above zero.
        var report = JObject.Parse(File.ReadAllText(Directory.GetFiles(ReportFolder(app)).Single()));
        Assert.Equal("golfer@example.com", (string)report["summary"]);
        Assert.Equal("The shot went missing", (string)report["description"]);
        Assert.Equal("golfer@example.com", (string)report["dimensions"]["User"]);
        var log = report["attachments"].Single(a => (string)a["fileName"] == "Player.log");
        Assert.True((int)log["size"] > 0);
        Assert.Equal(450, (int)report["screenshot"]["width"]);

        // After a submit the scene closes on its own, and the screen returns to 450 by 580.
        app.Until(() => GameObject.Find("UserReportingManager") == null, 3, "report scene closed");
        Assert.Equal((450, 580), (Screen.width, Screen.height));
    }

    [Fact]
    public void SubmitWithoutDescriptionSendsNothingAndCancelCloses()
    {
        using var app = OpenReport();
        app.Do("type emailInput golfer@example.com");
        app.Do("click submitButton");
        app.Frames(0.1);
        // With no description nothing is written, not even the UserReports folder, and the
        // submitting event does not fire.
        Assert.False(Directory.Exists(ReportFolder(app)));
        Assert.False(App.Object("successPopup").activeSelf);
        Assert.DoesNotContain("userReportSubmitting", app.Log());

        app.Do("click cancelButton");
        app.Until(() => GameObject.Find("UserReportingManager") == null, what: "report scene closed");
        // GSProManager still exists after cancel, so closing the report scene leaves the GSPro
        // scene in place.
        Assert.NotNull(GameObject.Find("GSProManager"));
    }
}
