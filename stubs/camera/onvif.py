"""ONVIF side of the camera stand-in (no real camera here): a small HTTP server on 127.0.0.1 that
answers the SOAP operations the NVR sends - device, media, events (pull point), PTZ and analytics -
checking the WS-UsernameToken digest against its own clock, and keeping what is written so that it
reads back. Also serves the snapshot JPEG (HTTP Basic) and two control requests for tests:
GET /raise?topic=motion|input&value=true|false raises an event, GET /calls lists the PTZ calls.
"""
import base64
import datetime
import hashlib
import re
import threading
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

NS = {
    "s": "http://www.w3.org/2003/05/soap-envelope",
    "tt": "http://www.onvif.org/ver10/schema",
    "tds": "http://www.onvif.org/ver10/device/wsdl",
    "trt": "http://www.onvif.org/ver10/media/wsdl",
    "tev": "http://www.onvif.org/ver10/events/wsdl",
    "tptz": "http://www.onvif.org/ver20/ptz/wsdl",
    "tan": "http://www.onvif.org/ver20/analytics/wsdl",
    "wsnt": "http://docs.oasis-open.org/wsn/b-2",
    "wsa": "http://www.w3.org/2005/08/addressing",
    "wstop": "http://docs.oasis-open.org/wsn/t-1",
    "tns1": "http://www.onvif.org/ver10/topics",
}
for _prefix, _uri in NS.items():
    ET.register_namespace(_prefix, _uri)
SERVICES = {"device": "tds", "media": "trt", "events": "tev", "ptz": "tptz", "analytics": "tan"}
TOPICS = {
    "motion": ("tns1:RuleEngine/CellMotionDetector/Motion", "VideoSourceConfigurationToken", "VSC1", "IsMotion"),
    "input": ("tns1:Device/Trigger/DigitalInput", "InputToken", "DI1", "LogicalState"),
}


def local(tag):
    return tag.rsplit("}", 1)[-1]


def find(element, name):
    return next((e for e in element.iter() if local(e.tag) == name), None)


def text(element, name, default=""):
    found = find(element, name)
    return found.text.strip() if found is not None and found.text else default


class Fault(Exception):
    def __init__(self, subcode, reason, status=400):
        super().__init__(reason)
        self.subcode, self.reason, self.status = subcode, reason, status


class Camera:
    """Everything the stand-in remembers, shared by all requests."""

    def __init__(self, args, jpeg):
        self.args, self.jpeg = args, jpeg
        self.lock = threading.Condition()
        self.presets = {"1": "Door"}
        self.next_preset = 2
        self.calls = []
        self.subscriptions = {}
        self.next_subscription = 1
        self.module = ET.fromstring(
            f'<tt:AnalyticsModule xmlns:tt="{NS["tt"]}" Name="CellMotion" Type="tt:CellMotionEngine"><tt:Parameters>'
            '<tt:SimpleItem Name="Sensitivity" Value="50"/><tt:ElementItem Name="Layout">'
            '<tt:CellLayout Columns="22" Rows="18"/></tt:ElementItem></tt:Parameters></tt:AnalyticsModule>')
        all_on = base64.b64encode(self.pack([True] * (22 * 18))).decode()
        self.rules = [ET.fromstring(
            f'<tt:Rule xmlns:tt="{NS["tt"]}" Name="MotionRule" Type="tt:CellMotionDetector"><tt:Parameters>'
            '<tt:SimpleItem Name="MinCount" Value="5"/><tt:SimpleItem Name="AlarmOnDelay" Value="1000"/>'
            f'<tt:SimpleItem Name="AlarmOffDelay" Value="1000"/><tt:SimpleItem Name="ActiveCells" Value="{all_on}"/>'
            '</tt:Parameters></tt:Rule>'),
            ET.fromstring(
            f'<tt:Rule xmlns:tt="{NS["tt"]}" Name="Region1" Type="tt:MotionRegionDetector"><tt:Parameters>'
            '<tt:ElementItem Name="MotionRegion"><tt:MotionRegionConfig Sensitivity="0.8"><tt:Polygon>'
            '<tt:Point x="-0.5" y="0.5"/><tt:Point x="0.5" y="0.5"/><tt:Point x="0.5" y="-0.5"/>'
            '<tt:Point x="-0.5" y="-0.5"/></tt:Polygon></tt:MotionRegionConfig></tt:ElementItem>'
            '</tt:Parameters></tt:Rule>')]

    @staticmethod
    def pack(cells):
        """Cells, most significant bit first, as PackBits literal runs."""
        data = bytearray()
        for i in range(0, len(cells), 8):
            byte = 0
            for j, on in enumerate(cells[i:i + 8]):
                byte |= (0x80 >> j) if on else 0
            data.append(byte)
        out = bytearray()
        for i in range(0, len(data), 128):
            chunk = data[i:i + 128]
            out.append(len(chunk) - 1)
            out += chunk
        return bytes(out)

    def clock(self):
        return datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(seconds=self.args.clock_offset)

    def check_login(self, envelope):
        token = find(envelope, "UsernameToken")
        if token is None:
            raise Fault("ter:NotAuthorized", "Sender not authorized")
        created = text(token, "Created")
        nonce = base64.b64decode(text(token, "Nonce"))
        expected = base64.b64encode(hashlib.sha1(nonce + created.encode() + self.args.password.encode()).digest()).decode()
        try:
            when = datetime.datetime.strptime(created.replace("Z", "+0000"), "%Y-%m-%dT%H:%M:%S.%f%z")
        except ValueError:
            raise Fault("ter:NotAuthorized", "Sender not authorized")
        if (text(token, "Username") != self.args.user or text(token, "Password") != expected
                or abs((when - self.clock()).total_seconds()) > 60):
            raise Fault("ter:NotAuthorized", "Sender not authorized")

    def raise_event(self, topic, value):
        with self.lock:
            for queue in self.subscriptions.values():
                queue.append((topic, value, self.clock()))
            self.lock.notify_all()


class Handler(BaseHTTPRequestHandler):
    camera = None  # set by serve()
    protocol_version = "HTTP/1.1"  # keeps the connection open between requests, as cameras do

    def log_message(self, *args):
        pass

    def reply(self, status, body, content_type="application/soap+xml; charset=utf-8", headers=()):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        camera = self.camera
        if url.path == "/snapshot.jpg":
            expected = "Basic " + base64.b64encode(f"{camera.args.user}:{camera.args.password}".encode()).decode()
            if self.headers.get("Authorization") != expected:
                return self.reply(401, "login", "text/plain", [("WWW-Authenticate", 'Basic realm="camera"')])
            return self.reply(200, camera.jpeg, "image/jpeg")
        if url.path == "/raise":
            query = parse_qs(url.query)
            camera.raise_event(query.get("topic", ["motion"])[0], query.get("value", ["true"])[0])
            return self.reply(200, "raised\n", "text/plain")
        if url.path == "/calls":
            with camera.lock:
                return self.reply(200, "".join(c + "\n" for c in camera.calls), "text/plain")
        self.reply(200, "<html><body>Camera stand-in</body></html>", "text/html")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            envelope = ET.fromstring(body)
            operation = next(iter(find(envelope, "Body")))
            name = local(operation.tag)
            if name != "GetSystemDateAndTime":
                self.camera.check_login(envelope)
            result = getattr(self, "op_" + name, None)
            if result is None:
                raise Fault("ter:ActionNotSupported", f"{name} is not supported")
            self.reply(200, self.envelope(result(operation)))
        except Fault as fault:
            self.reply(fault.status, self.envelope(
                f'<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>{fault.subcode}</s:Value>'
                f'</s:Subcode></s:Code><s:Reason><s:Text xml:lang="en">{fault.reason}</s:Text></s:Reason></s:Fault>'))

    @staticmethod
    def envelope(body):
        names = " ".join(f'xmlns:{p}="{u}"' for p, u in NS.items())
        return f'<?xml version="1.0" encoding="utf-8"?><s:Envelope {names}><s:Body>{body}</s:Body></s:Envelope>'

    def base(self):
        return f"http://127.0.0.1:{self.server.server_address[1]}"

    # --- device ---
    def op_GetSystemDateAndTime(self, _):
        t = self.camera.clock()
        return ("<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType>"
                f"<tt:UTCDateTime><tt:Time><tt:Hour>{t.hour}</tt:Hour><tt:Minute>{t.minute}</tt:Minute>"
                f"<tt:Second>{t.second}</tt:Second></tt:Time><tt:Date><tt:Year>{t.year}</tt:Year>"
                f"<tt:Month>{t.month}</tt:Month><tt:Day>{t.day}</tt:Day></tt:Date></tt:UTCDateTime>"
                "</tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>")

    def op_GetServices(self, _):
        services = "".join(f"<tds:Service><tds:Namespace>{NS[p]}</tds:Namespace>"
                           f"<tds:XAddr>{self.base()}/onvif/{s}_service</tds:XAddr></tds:Service>"
                           for s, p in SERVICES.items())
        return f"<tds:GetServicesResponse>{services}</tds:GetServicesResponse>"

    def op_GetDeviceInformation(self, _):
        return ("<tds:GetDeviceInformationResponse><tds:Manufacturer>Ledger Test</tds:Manufacturer>"
                "<tds:Model>Stand-in 1</tds:Model><tds:FirmwareVersion>1.0</tds:FirmwareVersion>"
                "<tds:SerialNumber>0001</tds:SerialNumber><tds:HardwareId>1</tds:HardwareId>"
                "</tds:GetDeviceInformationResponse>")

    # --- media ---
    def op_GetProfiles(self, _):
        profiles = ""
        for token, encoding, ptz in (("main", "H264", True), ("sub", "H265", False)):
            profiles += (f'<trt:Profiles token="{token}"><tt:Name>{token}</tt:Name><tt:VideoEncoderConfiguration>'
                         f'<tt:Encoding>{encoding}</tt:Encoding><tt:Resolution><tt:Width>640</tt:Width><tt:Height>360</tt:Height>'
                         '</tt:Resolution><tt:RateControl><tt:FrameRateLimit>15</tt:FrameRateLimit></tt:RateControl>'
                         '</tt:VideoEncoderConfiguration>'
                         + ('<tt:PTZConfiguration token="ptz0"><tt:NodeToken>node0</tt:NodeToken></tt:PTZConfiguration>' if ptz else "")
                         + "</trt:Profiles>")
        return f"<trt:GetProfilesResponse>{profiles}</trt:GetProfilesResponse>"

    def op_GetStreamUri(self, operation):
        path = {"main": "h264", "sub": "h265"}.get(text(operation, "ProfileToken"))
        if path is None:
            raise Fault("ter:NoProfile", "No such profile")
        return (f"<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>rtsp://127.0.0.1:{self.camera.args.rtsp_port}/{path}"
                "</tt:Uri></trt:MediaUri></trt:GetStreamUriResponse>")

    def op_GetSnapshotUri(self, _):
        return (f"<trt:GetSnapshotUriResponse><trt:MediaUri><tt:Uri>{self.base()}/snapshot.jpg</tt:Uri>"
                "</trt:MediaUri></trt:GetSnapshotUriResponse>")

    def op_GetAudioOutputs(self, _):
        outputs = "".join(f'<trt:AudioOutputs token="AO{i + 1}"/>' for i in range(self.camera.args.audio_outputs))
        return f"<trt:GetAudioOutputsResponse>{outputs}</trt:GetAudioOutputsResponse>"

    def op_GetAudioOutputConfigurations(self, _):
        return ('<trt:GetAudioOutputConfigurationsResponse><trt:Configurations token="AOC1">'
                "<tt:OutputLevel>50</tt:OutputLevel></trt:Configurations></trt:GetAudioOutputConfigurationsResponse>")

    def op_GetVideoAnalyticsConfigurations(self, _):
        return ('<trt:GetVideoAnalyticsConfigurationsResponse><trt:Configurations token="VAC1"/>'
                "</trt:GetVideoAnalyticsConfigurationsResponse>")

    def op_GetVideoSourceConfigurations(self, _):
        return ('<trt:GetVideoSourceConfigurationsResponse><trt:Configurations token="VSC1">'
                '<tt:Bounds x="0" y="0" width="640" height="360"/></trt:Configurations>'
                "</trt:GetVideoSourceConfigurationsResponse>")

    # --- analytics: what is written is kept and read back ---
    def op_GetAnalyticsModules(self, _):
        with self.camera.lock:
            return f"<tan:GetAnalyticsModulesResponse>{ET.tostring(self.camera.module, 'unicode')}</tan:GetAnalyticsModulesResponse>"

    def op_GetRules(self, _):
        with self.camera.lock:
            rules = "".join(ET.tostring(r, "unicode") for r in self.camera.rules)
        return f"<tan:GetRulesResponse>{rules}</tan:GetRulesResponse>"

    def op_ModifyAnalyticsModules(self, operation):
        with self.camera.lock:
            for module in (e for e in operation if local(e.tag) == "AnalyticsModule"):
                if module.get("Name") == self.camera.module.get("Name"):
                    self.camera.module = module
        return "<tan:ModifyAnalyticsModulesResponse/>"

    def op_ModifyRules(self, operation):
        with self.camera.lock:
            for rule in (e for e in operation if local(e.tag) == "Rule"):
                self.camera.rules = [rule if r.get("Name") == rule.get("Name") else r for r in self.camera.rules]
        return "<tan:ModifyRulesResponse/>"

    def op_CreateRules(self, operation):
        with self.camera.lock:
            self.camera.rules += [e for e in operation if local(e.tag) == "Rule"]
        return "<tan:CreateRulesResponse/>"

    def op_DeleteRules(self, operation):
        names = {e.text.strip() for e in operation if local(e.tag) == "RuleName" and e.text}
        with self.camera.lock:
            self.camera.rules = [r for r in self.camera.rules if r.get("Name") not in names]
        return "<tan:DeleteRulesResponse/>"

    def op_GetRuleOptions(self, _):
        return ("<tan:GetRuleOptionsResponse><tan:RuleOptions><tt:MaxRegions>4</tt:MaxRegions><tt:PolygonLimits>"
                "<tt:Min>3</tt:Min><tt:Max>8</tt:Max></tt:PolygonLimits></tan:RuleOptions></tan:GetRuleOptionsResponse>")

    def op_GetSupportedRules(self, _):
        return ('<tan:GetSupportedRulesResponse><tan:SupportedRules><tt:RuleDescription Name="tt:MotionRegionDetector"/>'
                '<tt:RuleDescription Name="tt:CellMotionDetector"/></tan:SupportedRules></tan:GetSupportedRulesResponse>')

    # --- events ---
    def op_GetEventProperties(self, _):
        topics = ""
        for path, source, _, data in TOPICS.values():
            parts = path.split("/")
            opening = "".join(f"<{p}>" for p in parts[:-1]) + f'<{parts[-1]} wstop:topic="true">'
            closing = "".join(f"</{p}>" for p in reversed(parts))
            topics += (opening + '<tt:MessageDescription IsProperty="true"><tt:Source>'
                       f'<tt:SimpleItemDescription Name="{source}" Type="tt:ReferenceToken"/></tt:Source><tt:Data>'
                       f'<tt:SimpleItemDescription Name="{data}" Type="xs:boolean"/></tt:Data></tt:MessageDescription>'
                       + closing)
        return f"<tev:GetEventPropertiesResponse><wstop:TopicSet>{topics}</wstop:TopicSet></tev:GetEventPropertiesResponse>"

    def op_CreatePullPointSubscription(self, _):
        with self.camera.lock:
            number = self.camera.next_subscription
            self.camera.next_subscription += 1
            self.camera.subscriptions[str(number)] = []
        return (f"<tev:CreatePullPointSubscriptionResponse><tev:SubscriptionReference><wsa:Address>{self.base()}"
                f"/onvif/subscription/{number}</wsa:Address></tev:SubscriptionReference>"
                "<wsnt:CurrentTime/><wsnt:TerminationTime/></tev:CreatePullPointSubscriptionResponse>")

    def subscription(self):
        number = self.path.rsplit("/", 1)[-1]
        if number not in self.camera.subscriptions:
            raise Fault("wsrf-rw:ResourceUnknownFault", "No such subscription")
        return number

    def op_PullMessages(self, operation):
        number = self.subscription()
        wait = int(re.sub(r"\D", "", text(operation, "Timeout", "PT5S")) or 5)
        deadline = time.monotonic() + wait
        with self.camera.lock:
            queue = self.camera.subscriptions[number]
            while not queue and time.monotonic() < deadline:
                self.camera.lock.wait(deadline - time.monotonic())
            events, queue[:] = list(queue), []
        messages = ""
        for topic, value, when in events:
            path, source, token, data = TOPICS.get(topic, TOPICS["motion"])
            messages += (f'<wsnt:NotificationMessage><wsnt:Topic Dialect="http://www.onvif.org/ver10/tev/topicExpression/'
                         f'ConcreteSet">{path}</wsnt:Topic><wsnt:Message><tt:Message UtcTime="'
                         f'{when.strftime("%Y-%m-%dT%H:%M:%SZ")}" PropertyOperation="Changed"><tt:Source>'
                         f'<tt:SimpleItem Name="{source}" Value="{token}"/></tt:Source><tt:Data>'
                         f'<tt:SimpleItem Name="{data}" Value="{value}"/></tt:Data></tt:Message></wsnt:Message>'
                         "</wsnt:NotificationMessage>")
        return f"<tev:PullMessagesResponse><tev:CurrentTime/><tev:TerminationTime/>{messages}</tev:PullMessagesResponse>"

    def op_Renew(self, _):
        self.subscription()
        return "<wsnt:RenewResponse><wsnt:TerminationTime/></wsnt:RenewResponse>"

    def op_Unsubscribe(self, _):
        with self.camera.lock:
            self.camera.subscriptions.pop(self.subscription(), None)
        return "<wsnt:UnsubscribeResponse/>"

    # --- PTZ: each call is recorded for /calls ---
    def op_GetNodes(self, _):
        return ('<tptz:GetNodesResponse><tptz:PTZNode token="node0"><tt:SupportedPTZSpaces>'
                "<tt:ContinuousPanTiltVelocitySpace/><tt:ContinuousZoomVelocitySpace/></tt:SupportedPTZSpaces>"
                "<tt:MaximumNumberOfPresets>8</tt:MaximumNumberOfPresets><tt:HomeSupported>true</tt:HomeSupported>"
                "</tptz:PTZNode></tptz:GetNodesResponse>")

    def ptz(self, operation, *details):
        with self.camera.lock:
            self.camera.calls.append(" ".join([local(operation.tag), *details]))

    def op_ContinuousMove(self, operation):
        velocity = " ".join(f'{local(e.tag)}={",".join(e.attrib.values())}' for e in find(operation, "Velocity"))
        self.ptz(operation, velocity)
        return "<tptz:ContinuousMoveResponse/>"

    def op_Stop(self, operation):
        self.ptz(operation)
        return "<tptz:StopResponse/>"

    def op_GotoHomePosition(self, operation):
        self.ptz(operation)
        return "<tptz:GotoHomePositionResponse/>"

    def op_GotoPreset(self, operation):
        token = text(operation, "PresetToken")
        if token not in self.camera.presets:
            raise Fault("ter:NoToken", "No such preset")
        self.ptz(operation, token)
        return "<tptz:GotoPresetResponse/>"

    def op_GetPresets(self, operation):
        self.ptz(operation)
        with self.camera.lock:
            presets = "".join(f'<tptz:Preset token="{t}"><tt:Name>{n}</tt:Name></tptz:Preset>'
                              for t, n in self.camera.presets.items())
        return f"<tptz:GetPresetsResponse>{presets}</tptz:GetPresetsResponse>"

    def op_SetPreset(self, operation):
        with self.camera.lock:
            token = text(operation, "PresetToken") or str(self.camera.next_preset)
            if token == str(self.camera.next_preset):
                self.camera.next_preset += 1
            self.camera.presets[token] = text(operation, "PresetName")
        self.ptz(operation, token)
        return f"<tptz:SetPresetResponse><tptz:PresetToken>{token}</tptz:PresetToken></tptz:SetPresetResponse>"

    def op_RemovePreset(self, operation):
        token = text(operation, "PresetToken")
        with self.camera.lock:
            if self.camera.presets.pop(token, None) is None:
                raise Fault("ter:NoToken", "No such preset")
        self.ptz(operation, token)
        return "<tptz:RemovePresetResponse/>"


def serve(args, jpeg):
    """Starts the ONVIF server on its own thread."""
    Handler.camera = Camera(args, jpeg)
    server = ThreadingHTTPServer(("127.0.0.1", args.onvif_port), Handler)
    server.daemon_threads = True
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server
