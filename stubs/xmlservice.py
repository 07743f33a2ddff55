#!/usr/bin/env python3
"""Stand-in for the NFuse XML service (the broker that WING core's transactions post to).

A small loopback HTTP server speaking NFuse protocol XML. It holds its own users, desktops and sessions,
loaded from a data file (xmlservice.json beside it), and computes every answer from the request and that state:
it checks credentials, issues fresh tickets and launch references, assigns desktops from its pools, lists,
disconnects and logs off sessions, and answers NFuse errors. Sessions on a farm that the data says answers only
in part are left out of reconnection lists, which then say workspace-reconnect-incomplete.
Each request is logged, without its password, to stderr or the --log file, before it is answered.

    python3 stubs/xmlservice.py [--port 8090] [--data stubs/xmlservice.json] [--leasing-status Leasing] [--log FILE]
"""
import argparse
import copy
import json
import os
import secrets
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class XmlService:
    def __init__(self, data, leasing_status):
        self.data = data
        self.leasing_status = leasing_status or data.get("leasingStatus")

    def user(self, credentials):
        if credentials is None:
            return None
        name = credentials.findtext("UserName") or ""
        domain = credentials.findtext("Domain")
        for user in self.data["users"]:
            if user["account"].lower() == name.lower() and (domain is None or user["domain"].lower() == domain.lower()):
                return user
        return None

    def authenticated_user(self, request):
        credentials = request.find("Credentials")
        user = self.user(credentials)
        if user is not None and credentials.findtext("Password") == user["password"]:
            return user
        return None

    def identity(self, user):
        info = ET.Element("UserIdentityInfo")
        ids = [("SAM", user["domain"] + "\\" + user["account"]), ("UPN", user["upn"]), ("SID", user["sid"])]
        for kind, value in ids + [("SID", sid) for sid in user["groupSids"]]:
            ET.SubElement(info, "ID", type=kind).text = value
        return info

    def answer(self, request):
        handler = getattr(self, "handle_" + request.tag, None)
        if handler is None:
            return error("ResponseError", "unsupported-request")
        response = handler(request)
        if self.leasing_status:
            ET.SubElement(response, "LeasingStatus").text = self.leasing_status
        return response

    def handle_RequestCapabilities(self, request):
        response = ET.Element("ResponseCapabilities")
        for capability in self.data["capabilities"]:
            ET.SubElement(response, "CapabilityId").text = capability
        return response

    def handle_RequestValidateCredentials(self, request):
        user = self.authenticated_user(request)
        if user is None:
            return error("ResponseValidateCredentials", "failed-credentials")
        response = ET.Element("ResponseValidateCredentials")
        days = user["passwordExpiresInDays"]
        ET.SubElement(response, "ShowPasswordExpiryWarning").text = "true" if days <= self.data["passwordExpiryWarningDays"] else "false"
        ET.SubElement(response, "DaysUntilPasswordExpiry").text = str(days)
        if request.findtext("DesiredInfo") == "user-identity":
            response.append(self.identity(user))
        return response

    def handle_RequestUserInfo(self, request):
        response = ET.Element("ResponseUserInfo")
        user = self.user(request.find("Credentials"))
        if request.findtext("DesiredInfo") != "user-identity":
            return error("ResponseUserInfo", "unsupported-desired-info")
        if user is None:
            ET.SubElement(ET.SubElement(response, "UserIdentityInfo"), "ErrorId").text = "user-not-found"
        else:
            response.append(self.identity(user))
        return response

    def handle_RequestTicket(self, request):
        user = self.authenticated_user(request)
        if user is None:
            return error("ResponseTicket", "failed-credentials")
        ticket = secrets.token_hex(15).upper()
        response = ET.Element("ResponseTicket")
        ET.SubElement(response, "Ticket").text = ticket
        return response

    def handle_RequestLaunchRef(self, request):
        user = self.user(request.find("Credentials"))
        if user is None:
            return error("ResponseLaunchRef", "failed-credentials")
        if not request.findtext("TicketTag"):
            return error("ResponseLaunchRef", "missing-ticket-tag")
        launch_ref = "LR" + secrets.token_hex(12).upper()
        response = ET.Element("ResponseLaunchRef")
        ET.SubElement(response, "LaunchRef").text = launch_ref
        return response

    def handle_RequestDesktopAssignment(self, request):
        user = self.authenticated_user(request)
        if user is None:
            return error("ResponseDesktopAssignment", "failed-credentials")
        pool = [desktop for desktop in self.data["desktops"] if desktop["group"] == request.findtext("Name/AppName")]
        desktop = next((d for d in pool if d["assignedTo"] == user["account"]), None) or next((d for d in pool if d["assignedTo"] is None), None)
        if desktop is None:
            return error("ResponseDesktopAssignment", "no-available-workstation")
        desktop["assignedTo"] = user["account"]
        response = ET.Element("ResponseDesktopAssignment")
        ET.SubElement(response, "DesktopHostName").text = desktop["hostName"]
        return response

    def sessions(self, request, user):
        """The user's sessions of the request's server and client types."""
        server_types = [e.text for e in request.findall("ServerType")]
        client_types = [e.text for e in request.findall("ClientType")]
        return [session for session in self.data["sessions"] if session["user"] == user["account"]
                and session["serverType"] in server_types and session["clientType"] in client_types]

    def handle_RequestReconnectSessionData(self, request):
        user = self.authenticated_user(request)
        if user is None:
            return error("ResponseReconnectSessionData", "failed-credentials")
        types = [e.text for e in request.findall("SessionType")]
        device = request.findtext("DeviceId")
        response = ET.Element("ResponseReconnectSessionData")
        sets = {}
        for session in self.sessions(request, user):
            if session["state"] == "disconnected" and "disconnected" in types or session["state"] == "active" \
                    and ("active" in types or "active-preserve" in types) and (session["deviceId"] != device or "current-endpoint" in types):
                if session["farm"] in self.data["farmsAnsweringInPart"]:
                    if response.find("ErrorId") is None:
                        ET.SubElement(response, "ErrorId").text = "workspace-reconnect-incomplete"
                    continue
                if session["farm"] not in sets:
                    sets[session["farm"]] = ET.SubElement(response, "AppDataSet")
                app = ET.SubElement(sets[session["farm"]], "AppData", type="session")
                ET.SubElement(app, "InName").text = session["appName"]
                ET.SubElement(app, "HostId", type=session["hostIdType"]).text = session["hostId"]
                for name, key in (("SessionId", "sessionId"), ("ServerType", "serverType"), ("ZoneUid", "zone")):
                    ET.SubElement(app, name).text = session[key]
        return response

    def end_sessions(self, request, name, end):
        user = self.authenticated_user(request)
        if user is None:
            return error(name, "failed-credentials")
        device = request.findtext("DeviceId")
        for session in self.sessions(request, user):
            if device is None or session["deviceId"] == device:
                end(session)
        return ET.Element(name)

    def handle_RequestDisconnectUserSessions(self, request):
        return self.end_sessions(request, "ResponseDisconnectUserSessions", lambda session: session.update(state="disconnected"))

    def handle_RequestLogoffUserSessions(self, request):
        return self.end_sessions(request, "ResponseLogoffUserSessions", self.data["sessions"].remove)


def error(name, error_id):
    response = ET.Element(name)
    ET.SubElement(response, "ErrorId").text = error_id
    return response


def make_handler(service, log):
    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            try:
                requests = ET.fromstring(body)
            except ET.ParseError:
                self.send_error(400, "not XML")
                return
            reply = ET.Element("NFuseProtocol", version=requests.get("version", "5.8"))
            for request in requests:
                logged = copy.deepcopy(request)
                for credentials in logged.iter("Credentials"):
                    for password in credentials.findall("Password"):
                        credentials.remove(password)
                log.write(ET.tostring(logged, encoding="unicode") + "\n")
                log.flush()
                reply.append(service.answer(request))
            payload = b'<?xml version="1.0" encoding="UTF-8"?>\n' + ET.tostring(reply)
            self.send_response(200)
            self.send_header("Content-Type", "text/xml")
            self.send_header("Content-Length", str(len(payload)))
            self.end_headers()
            self.wfile.write(payload)

        def log_message(self, format, *args):
            pass

    return Handler


def main():
    parser = argparse.ArgumentParser(description="NFuse XML service stand-in")
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "xmlservice.json"))
    parser.add_argument("--leasing-status", help="the LeasingStatus written on every answer")
    parser.add_argument("--log", help="the file requests are logged to (default: stderr)")
    args = parser.parse_args()
    log = open(args.log, "a") if args.log else sys.stderr
    with open(args.data) as data_file:
        service = XmlService(json.load(data_file), args.leasing_status)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(service, log))
    print("NFuse XML service stand-in on 127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
