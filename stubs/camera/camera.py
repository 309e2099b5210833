#!/usr/bin/python3
"""Stand-in for an IP camera's RTSP side, for tests and tries on this machine (no real camera here).

Debian's GStreamer RTSP server plays a live, moving test picture at rtsp://127.0.0.1:PORT/h264
(and /h265), RTP interleaved over TCP with RTCP sender reports, optionally with G.711 A-law audio,
behind a Basic or Digest login. Run with Debian's python (it has gi):

    /usr/bin/python3 stubs/camera/camera.py --rtsp-port 8554 --user admin --password secret [--audio] [--auth basic]
"""
import argparse
import gi

gi.require_version("Gst", "1.0")
gi.require_version("GstRtsp", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtsp, GstRtspServer  # noqa: E402

VIDEO = {
    "h264": "x264enc tune=zerolatency speed-preset=ultrafast key-int-max=15 bitrate=512 "
            "! video/x-h264,profile=baseline ! rtph264pay name=pay0 pt=96 config-interval=-1",
    "h265": "x265enc tune=zerolatency speed-preset=ultrafast key-int-max=15 bitrate=512 "
            "! rtph265pay name=pay0 pt=96 config-interval=-1",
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
    server.set_auth(auth)

    role = Gst.Structure.new_from_string(
        f"{args.user}, media.factory.access=(boolean)true, media.factory.construct=(boolean)true")
    for path, encoder in VIDEO.items():
        factory = GstRtspServer.RTSPMediaFactory()
        picture = ("videotestsrc is-live=true pattern=ball motion=sweep "
                   "! video/x-raw,width=640,height=360,framerate=15/1 ! " + encoder)
        factory.set_launch("( " + picture + (" " + AUDIO if args.audio else "") + " )")
        factory.set_shared(True)
        factory.set_protocols(GstRtsp.RTSPLowerTrans.TCP)
        permissions = GstRtspServer.RTSPPermissions()
        permissions.add_role_from_structure(role)
        factory.set_permissions(permissions)
        server.get_mount_points().add_factory("/" + path, factory)
    server.attach(None)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--rtsp-port", type=int, default=8554)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", default="secret")
    parser.add_argument("--auth", choices=["digest", "basic"], default="digest")
    parser.add_argument("--audio", action="store_true", help="add G.711 A-law audio")
    args = parser.parse_args()
    Gst.init(None)
    rtsp_server(args)
    print(f"camera stand-in: rtsp://127.0.0.1:{args.rtsp_port}/h264 and /h265", flush=True)
    GLib.MainLoop().run()


if __name__ == "__main__":
    main()
