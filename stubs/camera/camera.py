#!/usr/bin/python3
"""Stand-in for an IP camera, for tests and tries on this machine (no real camera here).

RTSP side: Debian's GStreamer RTSP server plays a live, moving test picture at
rtsp://127.0.0.1:PORT/h264 (and /h265, and /jpeg as a camera sending JPEG pictures), RTP
interleaved over TCP with RTCP sender reports, optionally with G.711 A-law audio, behind a
Digest (or Basic) login; with --tls it serves RTSPS (rtsps://) with a self-signed certificate
made at start. ONVIF side (onvif.py): SOAP
over HTTP on --onvif-port, which is also the camera's web page. Run with Debian's python (it has gi):

    /usr/bin/python3 stubs/camera/camera.py --rtsp-port 8554 --onvif-port 8080 --user admin --password secret [--audio] [--tls]
"""
import argparse
import os
import subprocess
import tempfile
import gi

gi.require_version("Gst", "1.0")
gi.require_version("GstRtsp", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import Gio, GLib, Gst, GstRtsp, GstRtspServer  # noqa: E402

import onvif  # noqa: E402

VIDEO = {
    "h264": "x264enc tune=zerolatency speed-preset=ultrafast key-int-max=15 bitrate=512 "
            "! video/x-h264,profile=baseline ! rtph264pay name=pay0 pt=96 config-interval=-1",
    "h265": "x265enc tune=zerolatency speed-preset=ultrafast key-int-max=15 bitrate=512 "
            "! rtph265pay name=pay0 pt=96 config-interval=-1",
    "jpeg": "videoconvert ! video/x-raw,format=I420 ! jpegenc ! rtpjpegpay name=pay0 pt=26",
}
AUDIO = ("audiotestsrc is-live=true wave=sine freq=440 ! audio/x-raw,rate=8000,channels=1 "
         "! alawenc ! rtppcmapay name=pay1 pt=8")


def rtsp_server(args):
    server = GstRtspServer.RTSPServer()
    server.set_address("127.0.0.1")
    server.set_service(str(args.rtsp_port))

    auth = GstRtspServer.RTSPAuth()
    token = GstRtspServer.RTSPToken()
    token.set_string("media.factory.role", args.user)
    if args.auth == "digest":
        auth.add_digest(args.user, args.password, token)
        auth.set_supported_methods(GstRtsp.RTSPAuthMethod.DIGEST)
    else:
        auth.add_basic(GstRtspServer.RTSPAuth.make_basic(args.user, args.password), token)
    if args.tls:
        auth.set_tls_certificate(Gio.TlsCertificate.new_from_pem(self_signed(), -1))
    server.set_auth(auth)

    role = Gst.Structure.new_from_string(
        f"{args.user}, media.factory.access=(boolean)true, media.factory.construct=(boolean)true")
    for path, encoder in VIDEO.items():
        factory = GstRtspServer.RTSPMediaFactory()
        picture = ("videotestsrc is-live=true pattern=ball motion=sweep "
                   "! video/x-raw,width=640,height=360,framerate=15/1 ! " + encoder)
        factory.set_launch("( " + picture + (" " + AUDIO if args.audio else "") + " )")
        # Each client gets a media of its own, as a camera serves several viewers at once: a shared
        # live media refuses late joiners when it has audio, and can fail when clients come and go.
        factory.set_shared(False)
        factory.set_protocols(GstRtsp.RTSPLowerTrans.TCP)
        permissions = GstRtspServer.RTSPPermissions()
        permissions.add_role_from_structure(role)
        factory.set_permissions(permissions)
        server.get_mount_points().add_factory("/" + path, factory)
    server.attach(None)


def self_signed():
    """A certificate for 127.0.0.1 and its key (PEM), made with openssl for this run."""
    with tempfile.TemporaryDirectory() as folder:
        key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=127.0.0.1",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
        with open(cert) as c, open(key) as k:
            return c.read() + k.read()


def snapshot():
    """One JPEG of the test picture."""
    pipeline = Gst.parse_launch("videotestsrc num-buffers=1 pattern=ball ! video/x-raw,width=640,height=360 "
                                "! jpegenc ! appsink name=out")
    pipeline.set_state(Gst.State.PLAYING)
    sample = pipeline.get_by_name("out").emit("pull-sample")
    buffer = sample.get_buffer()
    jpeg = buffer.extract_dup(0, buffer.get_size())
    pipeline.set_state(Gst.State.NULL)
    return jpeg


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--rtsp-port", type=int, default=8554)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", default="secret")
    parser.add_argument("--auth", choices=["digest", "basic"], default="digest")
    parser.add_argument("--audio", action="store_true", help="add G.711 A-law audio")
    parser.add_argument("--tls", action="store_true", help="serve RTSPS with a self-signed certificate")
    parser.add_argument("--onvif-port", type=int, default=8080)
    parser.add_argument("--audio-outputs", type=int, default=1, help="ONVIF audio outputs (speakers)")
    parser.add_argument("--clock-offset", type=int, default=0, help="seconds the camera's clock is off")
    args = parser.parse_args()
    Gst.init(None)
    rtsp_server(args)
    onvif.serve(args, snapshot())
    print(f"camera stand-in: {'rtsps' if args.tls else 'rtsp'}://127.0.0.1:{args.rtsp_port}/h264 and /h265, "
          f"ONVIF http://127.0.0.1:{args.onvif_port}/onvif/device_service", flush=True)
    GLib.MainLoop().run()


if __name__ == "__main__":
    main()
