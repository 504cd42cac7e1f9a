#!/usr/bin/python3
# Stand-in for an IP camera: a GStreamer RTSP server on 127.0.0.1 that serves a live
# H.264 test pattern at the paths the recorders ask for (/axis-media/media.amp, and /?inst=N
# for Bosch cameras). Usage: rtsp_camera.py [port] (554 by default, as the camera URLs have no port).
import sys
import gi
gi.require_version('Gst', '1.0')
gi.require_version('GstRtspServer', '1.0')
from gi.repository import Gst, GstRtspServer, GLib

Gst.init(None)
server = GstRtspServer.RTSPServer()
server.set_address('127.0.0.1')
server.set_service(sys.argv[1] if len(sys.argv) > 1 else '554')
factory = GstRtspServer.RTSPMediaFactory()
factory.set_launch('( videotestsrc is-live=true ! video/x-raw,width=320,height=240,framerate=25/1 '
                   '! x264enc tune=zerolatency speed-preset=ultrafast key-int-max=25 ! rtph264pay name=pay0 pt=96 )')
factory.set_shared(True)
for path in ('/axis-media/media.amp', '/'):
    server.get_mount_points().add_factory(path, factory)
server.attach(None)
print('camera stand-in listening on rtsp://127.0.0.1:%s' % server.get_service(), flush=True)
GLib.MainLoop().run()
