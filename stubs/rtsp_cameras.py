#!/usr/bin/python3
"""대역(stand-in): 주차장 IP 카메라. GStreamer RTSP 서버로 시험 화면(H.264)과 시험 음(G.711)을 내보낸다.

    /usr/bin/python3 stubs/rtsp_cameras.py [--host 127.0.0.1] [--port 8554] [--cameras 2]

rtsp://<host>:<port>/cam1 … /camN 을 서비스한다(홀수 번 카메라는 μ-law, 짝수 번은 A-law).
"""
import argparse

import gi

gi.require_version("Gst", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtspServer  # noqa: E402

ap = argparse.ArgumentParser()
ap.add_argument("--host", default="127.0.0.1")
ap.add_argument("--port", type=int, default=8554)
ap.add_argument("--cameras", type=int, default=5)
args = ap.parse_args()

Gst.init(None)
server = GstRtspServer.RTSPServer()
server.set_address(args.host)
server.set_service(str(args.port))
mounts = server.get_mount_points()
for n in range(1, args.cameras + 1):
    enc, pay = ("mulawenc", "rtppcmupay") if n % 2 else ("alawenc", "rtppcmapay")
    factory = GstRtspServer.RTSPMediaFactory()
    factory.set_launch(
        f"( videotestsrc is-live=true pattern={n % 20} ! video/x-raw,width=640,height=360,framerate=15/1 "
        f"! clockoverlay text=cam{n} ! x264enc tune=zerolatency speed-preset=ultrafast key-int-max=15 "
        f"! rtph264pay name=pay0 pt=96 "
        f"audiotestsrc is-live=true wave=sine freq={300 + 100 * n} ! audio/x-raw,rate=8000,channels=1 "
        f"! {enc} ! {pay} name=pay1 )")
    factory.set_shared(True)
    mounts.add_factory(f"/cam{n}", factory)
server.attach(None)
print(f"RTSP 카메라 대역: rtsp://{args.host}:{args.port}/cam1 … /cam{args.cameras}", flush=True)
GLib.MainLoop().run()
