/*
 * Serves two client requests on an NVR connection: PTZ control of a camera and a raw TCP tunnel to
 * one. Both first resolve the camera, check that the user may see it and that it has profiles, and
 * read its configuration under the server's config lock. PTZ creates one controller per camera on
 * first use, checks rights and the hold before any moving action, and turns camera failures into
 * error replies. Tunnel connects to the camera, announces the tunnel, then copies bytes both ways
 * on two threads until one side ends or stays idle too long.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using RTSPTools.Onvif;

namespace Nvr;

public sealed partial class NvrServer
{
    private sealed partial class ClientConnection
    {
        /// <summary>
        /// One PTZ action on a camera the user may see: "move" (0,0,0 is a stop), "stop", "home",
        /// "gotoPreset", "presets", "savePreset", "removePreset". Anything that moves the camera needs
        /// the user's PTZ right and the camera's hold; editing presets needs a manager.
        /// </summary>
        private object Ptz(PtzRequest? request)
        {
            // A null request, an unknown camera and a camera the user may not see all get the same
            // "No camera" reply.
            var camera = _server._cameras.Find(request?.Camera);
            if (request is null || camera is null || !_user!.MaySee(camera.Id))
                return new ErrorMessage("error", "ptz", $"No camera '{request?.Camera}'.");
            if (camera.Profiles.Count == 0)
                return new ErrorMessage("error", "ptz", $"{camera.Name} is not ready: {camera.Status}");
            PtzCapabilities? capabilities;
            // The capabilities are copied out under the config lock, and that copy later supplies
            // MaxPresets for the presets reply.
            lock (_server._config.Sync) capabilities = camera.Config.Ptz;
            if (capabilities is null)
                return new ErrorMessage("error", "ptz", $"{camera.Name} has no PTZ.");
            CameraPtz ptz;
            // Creating the controller with ??= under the camera's MotionSync means concurrent
            // requests share a single CameraPtz per camera.
            lock (camera.MotionSync) ptz = camera.Ptz ??= new CameraPtz(camera, _server._config, Log);

            // A missing action becomes the empty string, which reaches the default case and is
            // reported as unknown.
            var action = request.Action ?? "";
            var moves = action is "move" or "stop" or "home" or "gotoPreset";
            if (moves)
            {
                if (!_user.MayControlPtz(camera.Id))
                    return new ErrorMessage("error", "ptz", $"{_user.Name} may not move {camera.Name}.");
                // When Claim returns a holder, no command runs and the reply carries that holder
                // in HeldBy.
                if (ptz.Claim(_user) is { } holder)
                    return new PtzMessage("ptz", camera.Id, action, HeldBy: holder);
            }
            else if (action is "savePreset" or "removePreset" && !_user.CanManage)
                return new ErrorMessage("error", "ptz", $"{_user.Name} may not change {camera.Name}'s presets.");

            try
            {
                switch (action)
                {
                    case "move": ptz.Move(request.Pan, request.Tilt, request.Zoom); break;
                    case "stop": ptz.Stop(); break;
                    case "home": ptz.Home(); break;
                    case "gotoPreset": ptz.GotoPreset(request.Preset ?? ""); break;
                    case "presets":
                        return new PtzPresetsMessage("ptzPresets", camera.Id,
                            ptz.Presets().Select(p => new PtzPresetInfo(p.Token, p.Name)).ToList(),
                            _user.CanManage, capabilities.MaxPresets);
                    case "savePreset":
                        // The reply's action is "savePreset" plus what SavePreset returns; a
                        // return of "3" gives "savePreset 3".
                        return new PtzMessage("ptz", camera.Id, action + " " + ptz.SavePreset(request.Name ?? "", request.Preset));
                    case "removePreset": ptz.RemovePreset(request.Preset ?? ""); break;
                    default: return new ErrorMessage("error", "ptz", $"Unknown PTZ action '{action}'.");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Http.HttpRequestException)
            {
                // Only these three exception types become error replies; any other exception
                // leaves this method.
                return new ErrorMessage("error", "ptz", $"{camera.Name} did not take the command: {CameraManager.OneLine(ex.Message)}");
            }
            return new PtzMessage("ptz", camera.Id, action);
        }

        /// <summary>
        /// Turns this connection into a byte pipe to a port of a camera the user may see - the one the
        /// request names, or the camera's own web port - until either side closes or nothing moves for
        /// <see cref="TunnelIdle"/>.
        /// </summary>
        private void Tunnel(TunnelRequest? request)
        {
            var camera = _server._cameras.Find(request?.Camera);
            if (request is null || camera is null || !_user!.MaySee(camera.Id))
            {
                Send(new ErrorMessage("error", "tunnel", $"No camera '{request?.Camera}'."));
                return;
            }
            if (camera.Profiles.Count == 0)
            {
                Send(new ErrorMessage("error", "tunnel", $"{camera.Name} is not ready: {camera.Status}"));
                return;
            }
            string address;
            int port;
            // With no port in the request the tunnel targets the camera's OnvifPort, so an
            // OnvifPort of 80 connects to address:80.
            lock (_server._config.Sync) (address, port) = (camera.Config.Address, request.Port ?? camera.Config.OnvifPort);

            using var target = new TcpClient { NoDelay = true };
            try
            {
                // A false Wait means the connect is still pending after 10 s and is reported as a
                // timeout; a failed connect arrives as an AggregateException whose inner message
                // is shown.
                if (!target.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException("no answer within 10 s");
            }
            catch (Exception ex) when (ex is AggregateException or SocketException or TimeoutException or ArgumentException)
            {
                var why = ex is AggregateException { InnerException: { } inner } ? inner.Message : ex.Message;
                Send(new ErrorMessage("error", "tunnel", $"{camera.Name} ({address}:{port}) could not be reached: {why}"));
                return;
            }
            Send(new TunnelOpenMessage("tunnelOpen", camera.Id, address, port));
            _server.NoteTunnel(_user.Name, _remote, camera.Id, address, port);

            var idle = (int)TunnelIdle.TotalMilliseconds;
            // Both sockets get the same idle limit in milliseconds, so a read or write that blocks
            // that long fails and ends its pump.
            _client.ReceiveTimeout = _client.SendTimeout = idle;
            target.ReceiveTimeout = target.SendTimeout = idle;
            var cameraStream = target.GetStream();
            long fromCamera = 0;
            // One direction on its own thread; whichever side ends first closes both.
            var back = new Thread(() =>
            {
                // The camera-to-client byte count is stored here by the background thread and
                // logged after the Join.
                fromCamera = Pump(cameraStream, _tls!);
                Close();
            }) { IsBackground = true, Name = "Tunnel " + camera.Id };
            back.Start();
            // The calling thread copies client-to-camera bytes; closing the target afterwards ends
            // the other thread's read.
            var toCamera = Pump(_tls!, cameraStream);
            target.Close();
            // The Join waits at most 5 s, and the logged received count is whatever fromCamera
            // holds at that point.
            back.Join(TimeSpan.FromSeconds(5));
            Log.LogDebug("{User} from {Remote}: tunnel to {Camera} closed ({Sent} bytes sent, {Received} received)",
                _user.Name, _remote, camera.Id, toCamera, fromCamera);
        }
    }
}
