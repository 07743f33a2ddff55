#!/usr/bin/env python3
"""Stand-in for the NFuse XML service (the broker that WING core's transactions post to).

A small loopback HTTP server speaking NFuse protocol XML. It holds its own users, desktops and sessions,
loaded from a data file (xmlservice.json beside it), and computes every answer from the request and that state:
it checks credentials, issues fresh tickets and launch references, and answers NFuse errors.
Each request is logged to stderr, without its password.

    python3 stubs/xmlservice.py [--port 8090] [--data stubs/xmlservice.json] [--leasing-status Leasing]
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
        self.tickets = {}
        self.launch_refs = {}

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
        self.tickets[ticket] = {"user": user["account"], "tag": request.findtext("TicketTag"), "launchRef": request.findtext("LaunchRef")}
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
        self.launch_refs[launch_ref] = {"user": user["account"], "type": request.findtext("LaunchRefType"),
                                        "tag": request.findtext("TicketTag"), "device": request.findtext("DeviceId")}
        response = ET.Element("ResponseLaunchRef")
        ET.SubElement(response, "LaunchRef").text = launch_ref
        return response


def error(name, error_id):
    response = ET.Element(name)
    ET.SubElement(response, "ErrorId").text = error_id
    return response


def make_handler(service):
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
                sys.stderr.write(ET.tostring(logged, encoding="unicode") + "\n")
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
    args = parser.parse_args()
    with open(args.data) as data_file:
        service = XmlService(json.load(data_file), args.leasing_status)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(service))
    print("NFuse XML service stand-in on 127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
