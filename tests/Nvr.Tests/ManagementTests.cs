/*
 * Drives administration through a shared NvrUnderTest the way a client sends it, mostly as "carl",
 * a user added with the "administrative" role, which UserRoles.CanManage accepts. Each test sends
 * typed requests with Request and checks the typed reply, or checks the NvrException text when the
 * NVR refuses. The tests cover the admin's first password change, a camera probed over ONVIF,
 * tested, saved, edited and deleted, users and schedules, recording volumes and storage options,
 * licences, the camera's motion grid and alarm topics, an update check against a locally served
 * manifest, and a viewer refused management requests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>Administration through NvrServer, as a client sends it.</summary>
public class ManagementTests : IClassFixture<NvrUnderTest>
{
    private readonly NvrUnderTest _nvr;

    public ManagementTests(NvrUnderTest nvr)
    {
        _nvr = nvr;
        // xUnit builds a new instance of the test class for every test, so this runs before each
        // test against the one shared fixture.
        nvr.AddUser("carl", "administrative");
    }

    private NvrClient Carl() => _nvr.Connect("carl", "pw-carl");

    /// <summary>
    /// Reads the whole configuration and picks the camera by id; Single throws when it is missing
    /// or appears twice.
    /// </summary>
    private CameraSettings Camera(NvrClient client, string id) => client.Request<ConfigMessage>(new SimpleMessage("config")).Cameras.Single(c => c.Id == id);

    [Fact]
    public void Admin_ChangesTheDefaultPassword_ThenSeesTheCameras()
    {
        // The default admin login is refused a password change when the current password is wrong,
        // with a message containing "not right"; after the real change, the old password no longer
        // logs in.
        using (var admin = _nvr.Connect("admin", "login123!"))
        {
            Assert.Contains("not right", Assert.Throws<NvrException>(() => admin.ChangeOwnPassword("new-admin-pw", "wrong")).Message);
            admin.ChangeOwnPassword("new-admin-pw", "login123!");
            Assert.False(admin.PasswordChangeRequired);
            // The fixture's configuration holds two cameras.
            Assert.Equal(2, admin.Cameras.Cameras.Count);
        }
        Assert.Throws<NvrException>(() => _nvr.Connect("admin", "login123!"));
        using var again = _nvr.Connect("admin", "new-admin-pw");
        Assert.False(again.PasswordChangeRequired);
    }

    [Fact]
    public void Camera_IsProbedTested_AddedRecordingAtOnce_EditedAndDeleted()
    {
        using var client = Carl();
        var probe = client.Request<CameraProbeMessage>(new ProbeCameraRequest("probeCamera", "added", "127.0.0.1", _nvr.Camera.OnvifPort,
            CameraStandIn.User, CameraStandIn.Password));
        // The probe returns the profiles "main" and "sub" in that order, the first one pointing at
        // the camera's RTSP port and its h264 path.
        Assert.Equal(["main", "sub"], probe.Profiles.Select(p => p.Name));
        Assert.Equal($"rtsp://127.0.0.1:{_nvr.Camera.RtspPort}/h264", probe.Profiles[0].Uri);
        Assert.True(probe.Ptz is { PanTilt: true, Zoom: true, Home: true });
        Assert.Equal(1, probe.Speaker!.Outputs);

        // The stream is tested straight from address, port, credentials and path, with an empty
        // camera id, and it must report 640x360.
        var test = client.Request<ProfileTestMessage>(new TestProfileRequest("testProfile", "", "127.0.0.1", _nvr.Camera.RtspPort,
            CameraStandIn.User, CameraStandIn.Password, "/h264"));
        Assert.True(test.Ok, test.Text);
        Assert.Equal((640, 360), (test.Width, test.Height));

        // Only the probed main profile is saved, with the "always" schedule, so the camera is
        // expected to start recording at once.
        var added = new CameraSettings { Id = "added", Name = "Added", Address = "127.0.0.1", RtspPort = _nvr.Camera.RtspPort,
            OnvifPort = _nvr.Camera.OnvifPort, ScheduleId = "always", Username = CameraStandIn.User, Password = CameraStandIn.Password,
            Profiles = [probe.Profiles[0]] };
        client.Request<ConfigMessage>(new SaveCameraRequest("saveCamera", added));
        NvrUnderTest.Until(() => _nvr.Host.Cameras!.Find("added")?.Recording == true);
        // The saved camera comes back in the configuration with a null password even though one
        // was given.
        Assert.Null(Camera(client, "added").Password);
        // What the probe found before the first save came with it: the camera has PTZ.
        client.Request<PtzPresetsMessage>(new PtzRequest("ptz", "added", "presets"));

        // Saved again without a password: the stored one stays, and the camera runs as edited.
        added.Name = "Renamed";
        added.Password = null;
        client.Request<ConfigMessage>(new SaveCameraRequest("saveCamera", added));
        Assert.Equal(CameraStandIn.Password, client.Request<CameraPasswordMessage>(new GetCameraPasswordRequest("getCameraPassword", "added")).Password);
        NvrUnderTest.Until(() => _nvr.Host.Cameras!.Find("added") is { Name: "Renamed", Recording: true });

        client.Request<ConfigMessage>(new DeleteCameraRequest("deleteCamera", "added"));
        // The camera is gone from the host as soon as the delete request returns.
        Assert.Null(_nvr.Host.Cameras!.Find("added"));
    }

    [Fact]
    public void Users_AndSchedules_AreSaved_AndTakeEffect()
    {
        using var client = Carl();
        // vic is saved with access to "quiet" only and a default viewer role, and a login as vic
        // must list just that camera.
        client.Request<ConfigMessage>(new SaveUserRequest("saveUser", new UserSettings { Name = "vic", Password = "pw-vic", Cameras = ["quiet"] }));
        using (var vic = _nvr.Connect("vic", "pw-vic"))
            Assert.Equal(["quiet"], vic.Cameras.Cameras.Select(c => c.Id));

        var days = Enumerable.Repeat(new string('C', 48), 7).ToList();
        // A schedule whose Days is not seven strings of slots is refused, here with one short
        // string, and the message mentions "7 days".
        Assert.Contains("7 days", Assert.Throws<NvrException>(() => client.Request<ConfigMessage>(new SaveScheduleRequest("saveSchedule",
            new RecordingSchedule { Name = "bad", Days = ["CCC"] }, []))).Message);
        // The last argument lists the cameras to put on the schedule; the reply's configuration
        // shows quiet's ScheduleId set to the id the new schedule was saved under.
        var config = client.Request<ConfigMessage>(new SaveScheduleRequest("saveSchedule", new RecordingSchedule { Name = "Day and night", Days = days }, ["quiet"]));
        var saved = config.Schedules!.Single(s => s.Name == "Day and night");
        Assert.Equal(saved.Id, config.Cameras.Single(c => c.Id == "quiet").ScheduleId);
        // Every slot of the new schedule is 'C', so whatever the current day and half-hour, the
        // camera's mode must become continuous.
        NvrUnderTest.Until(() => _nvr.Host.Cameras!.Find("quiet")!.ScheduleModeNow == 'C');
        // quiet is moved onto the motion schedule before the new schedule is deleted.
        client.Request<ConfigMessage>(new SaveScheduleRequest("saveSchedule", RecordingSchedule.AlwaysMotion(), ["quiet"]));
        client.Request<ConfigMessage>(new DeleteScheduleRequest("deleteSchedule", saved.Id));
    }

    [Fact]
    public void Storage_IsReadExtendedAndSet_AndFoldersListed()
    {
        using var client = Carl();
        var storage = client.Request<StorageMessage>(new GetStorageRequest());
        // The fixture starts with exactly one volume, and its disk must report a nonzero size.
        Assert.True(Assert.Single(storage.Volumes!).DiskTotalBytes > 0);

        var second = Path.Combine(_nvr.Directory, "more");
        // Nothing in the test creates "more"; after this request the folder list of the fixture
        // directory must include it.
        var folders = client.Request<FoldersMessage>(new ListFoldersRequest("listFolders", _nvr.Directory, "more"));
        Assert.Contains("more", folders.Folders);
        // 1L << 30 is 1,073,741,824 bytes, 1 GiB, given as the new volume's size.
        storage = client.Request<StorageMessage>(new SaveVolumeRequest("saveVolume", second, 1L << 30, "", ""));
        Assert.Equal(2, storage.Volumes!.Count);
        // When full the NVR is to stop recording, scheduled recordings go after 7 days and all
        // after 30, and the reply must echo these values.
        storage = client.Request<StorageMessage>(new SetStorageOptionsRequest("setStorageOptions", StorageFullActions.StopRecording, 7, 30));
        Assert.Equal((StorageFullActions.StopRecording, 7, 30), (storage.WhenFull, storage.DeleteScheduledAfterDays!.Value, storage.DeleteAllAfterDays!.Value));
        storage = client.Request<StorageMessage>(new RemoveVolumeRequest("removeVolume", second));
        Assert.Single(storage.Volumes!);
        // Removing the only volume left is refused, with a message about the last recording
        // volume.
        Assert.Contains("last recording volume", Assert.Throws<NvrException>(() =>
            client.Request<StorageMessage>(new RemoveVolumeRequest("removeVolume", storage.Volumes![0].Path))).Message);
    }

    [Fact]
    public void Licences_ShowTheDemo_AndRefuseAMadeUpOne()
    {
        using var client = Carl();
        var licenses = client.Request<LicensesMessage>(new GetLicensesRequest());
        // The built-in licence allows four cameras; installing the made-up "AAAA.BBBB" fails its
        // signature check and leaves the allowance at 4.
        Assert.Equal(4, licenses.CamerasAllowed);
        Assert.True(Assert.Single(licenses.Licenses).BuiltIn);
        licenses = client.Request<LicensesMessage>(new InstallLicenseRequest("installLicense", "AAAA.BBBB"));
        Assert.Contains("signature does not check", licenses.Problem);
        Assert.Equal(4, licenses.CamerasAllowed);
    }

    [Fact]
    public void MotionGridAndAlarmTopics_AreReadFromTheCamera()
    {
        using var client = Carl();
        // An anonymous object is sent in place of a typed request, with just the request type and
        // camera id.
        var grid = client.Request<MotionGridMessage>(new { type = "getMotionGrid", cameraId = "standin" });
        Assert.True(grid.Supported, grid.Problem);
        Assert.Equal((MotionGridKinds.Cells, 22, 18), (grid.Kind, grid.Columns, grid.Rows));
        // Clears the first cell by replacing the first character with '0' and keeping the rest, so
        // "111..." becomes "011..."; every other grid value is sent back as read, and the reply
        // must echo the new cells.
        var cells = "0" + grid.Cells[1..];
        grid = client.Request<MotionGridMessage>(new SetMotionGridRequest("setMotionGrid", "standin", 22, 18, grid.Sensitivity, grid.MinCount,
            grid.AlarmOnDelayMs, grid.AlarmOffDelayMs, cells));
        Assert.Equal(cells, grid.Cells);

        var topics = client.Request<AlarmTopicsMessage>(new GetAlarmTopicsRequest("getAlarmTopics", "standin"));
        Assert.Contains(topics.Topics, t => t.Topic == "tns1:Device/Trigger/DigitalInput");
    }

    [Fact]
    public void Update_FromAnUnsignedManifest_IsNotTrusted()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A manifest announcing version 99.0 is written to a temporary folder and served by
        // Python's http.server on a loopback port chosen by binding port 0 and releasing it.
        File.WriteAllText(Path.Combine(folder, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(
            new UpdateManifest { Version = "99.0", File = "NvrService.exe", Size = 1, Sha256 = "00", Signature = Convert.ToBase64String(new byte[64]) },
            UpdateManifest.Json));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var files = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m http.server {port} --bind 127.0.0.1 --directory {folder}")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            // The update URL is changed while holding the config's Sync lock.
            lock (_nvr.Host.Config.Sync) _nvr.Host.Config.Server.UpdateUrl = $"http://127.0.0.1:{port}/manifest.json";
            using var client = Carl();
            UpdateStatusMessage status = null!;
            // Retries the check, with 10 as the second argument to Until, until the NVR has read
            // the manifest and reports 99.0 as latest; the state must then be Failed, the message
            // say "not trusted", and no update be available.
            NvrUnderTest.Until(() => (status = client.Request<UpdateStatusMessage>(new CheckUpdateRequest())).Latest == "99.0", 10);
            Assert.Equal(UpdateStates.Failed, status.State);
            Assert.Contains("not trusted", status.Message);
            Assert.False(status.Available);
        }
        finally { files.Kill(); }
    }

    [Fact]
    public void Viewer_AskingAManagersRequest_IsRefused()
    {
        using var viewer = _nvr.Connect();
        // The fixture's default viewer is refused reading the configuration ("may not change") and
        // setting another user's password ("may not set").
        Assert.Contains("may not change", Assert.Throws<NvrException>(() => viewer.Request<ConfigMessage>(new SimpleMessage("config"))).Message);
        Assert.Contains("may not set", Assert.Throws<NvrException>(() =>
            viewer.Request<OkMessage>(new SetPasswordRequest("setPassword", "carl", "x", "y"))).Message);
    }
}
