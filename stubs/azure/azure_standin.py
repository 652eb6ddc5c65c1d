#!/usr/bin/env python3
"""Stand-in for Azure: a local replacement for the services that can't be had here.

Azure AD's token endpoint, Azure Resource Manager (compute VMs, subscriptions, resource groups,
Azure Virtual Desktop host pools and session hosts, the partner admin link), the Log Analytics
HTTP Data Collector API, SendGrid and the VM instance metadata service. The program's own Azure
SDK and HttpClient code reaches it unchanged: it is an HTTPS CONNECT proxy on 127.0.0.1
(https_proxy) that terminates TLS with a CA of its own for the Azure host names. Instance
metadata is served as plain HTTP on the same port. Everything it answers comes from the state
file (tenants, apps, subscriptions, resource groups, VMs, host pools, workspaces, SendGrid key,
metadata) and from what it was sent since. /_state (GET, or POST to merge top-level keys) and
/_reset are for tests.

usage: azure_standin.py STATE_JSON RUN_DIR PORT
"""
import base64, hashlib, hmac, json, os, ssl, subprocess, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

HOSTS = ["login.microsoftonline.com", "management.azure.com", "management.core.windows.net",
         "graph.windows.net", "graph.microsoft.com", "api.sendgrid.com"]
LOCK = threading.RLock()
STATE = {}
TOKENS = {}


def load():
    with open(STATE_FILE) as f:
        data = json.load(f)
    data.update(mails=[], logs={}, partners=[])
    STATE.clear()
    STATE.update(data)


def make_certificates(run_dir):
    """A CA of the run's own and one server certificate for the Azure host names."""
    ca_key, ca_pem = os.path.join(run_dir, "ca.key"), os.path.join(run_dir, "ca.pem")
    key, pem = os.path.join(run_dir, "server.key"), os.path.join(run_dir, "server.pem")
    hosts = HOSTS + [w["id"] + ".ods.opinsights.azure.com" for w in STATE.get("workspaces", [])]
    run = lambda *a: subprocess.run(["openssl", *a], check=True, capture_output=True)
    if not os.path.exists(ca_pem):
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=Azure stand-in CA",
            "-keyout", ca_key, "-out", ca_pem, "-addext", "basicConstraints=critical,CA:TRUE",
            "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    ext = os.path.join(run_dir, "server.ext")
    with open(ext, "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in hosts) + "\nextendedKeyUsage=serverAuth\n")
    csr = os.path.join(run_dir, "server.csr")
    run("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=management.azure.com", "-keyout", key, "-out", csr)
    run("x509", "-req", "-in", csr, "-CA", ca_pem, "-CAkey", ca_key, "-CAcreateserial", "-days", "30",
        "-extfile", ext, "-out", pem)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(pem, key)
    return context


# ---- the resources of the state -------------------------------------------------------------

def tenant_of(tenant_id):
    return next((t for t in STATE["tenants"] if t["id"].lower() == tenant_id.lower()), None)


def resource_groups(tenant):
    for sub in tenant["subscriptions"]:
        for rg in sub["resourceGroups"]:
            yield sub, rg


def rg_id(sub, rg):
    return f"/subscriptions/{sub['subscriptionId']}/resourceGroups/{rg['name']}"


def vm_json(sub, rg, vm, instance_view):
    vm_id = f"{rg_id(sub, rg)}/providers/Microsoft.Compute/virtualMachines/{vm['name']}"
    body = {"id": vm_id, "name": vm["name"], "type": "Microsoft.Compute/virtualMachines", "location": rg["location"],
            "properties": {"vmId": vm["vmId"], "hardwareProfile": {"vmSize": vm.get("vmSize", "Standard_D2s_v3")},
                           "provisioningState": "Succeeded",
                           "storageProfile": {"osDisk": {"osType": "Windows", "name": vm["name"] + "_OsDisk",
                                                         "createOption": "FromImage", "caching": "ReadWrite",
                                                         "managedDisk": {"id": f"{rg_id(sub, rg)}/providers/Microsoft.Compute/disks/{vm['name']}_OsDisk"}}}}}
    if instance_view:
        body["properties"]["instanceView"] = {"statuses": [
            {"code": "ProvisioningState/succeeded", "level": "Info"},
            {"code": "PowerState/" + vm["powerState"], "level": "Info"}]}
    return body


def host_pool_id(sub, rg, pool):
    return f"{rg_id(sub, rg)}/providers/Microsoft.DesktopVirtualization/hostpools/{pool['name']}"


def host_pool_json(sub, rg, pool):
    return {"id": host_pool_id(sub, rg, pool), "name": pool["name"], "type": "Microsoft.DesktopVirtualization/hostpools",
            "location": rg["location"], "properties": dict({"hostPoolType": "Pooled", "loadBalancerType": "BreadthFirst",
                                                            "maxSessionLimit": 10}, **pool.get("properties", {}))}


def session_host_json(sub, rg, pool, host):
    return {"id": f"{host_pool_id(sub, rg, pool)}/sessionHosts/{host['name']}", "name": f"{pool['name']}/{host['name']}",
            "type": "Microsoft.DesktopVirtualization/hostpools/sessionhosts", "properties": host["properties"]}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("azure-standin: " + (fmt % args) + "\n")

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            tunnel = CONTEXT.wrap_socket(self.connection, server_side=True)
            Handler(tunnel, self.client_address, self.server)
            tunnel.close()
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS failed: %s", e)
        self.close_connection = True

    def do_GET(self): self.route()
    def do_POST(self): self.route()
    def do_PUT(self): self.route()
    def do_PATCH(self): self.route()

    def reply(self, status, body=None, headers=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True

    def route(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.body = self.rfile.read(length) if length else b""
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        self.query = {k.lower(): v[0] for k, v in parse_qs(url.query).items()}
        path = unquote(url.path)
        with LOCK:
            if host == "login.microsoftonline.com":
                return self.login(path)
            if host == "management.azure.com":
                return self.arm(path)
            if host == "api.sendgrid.com":
                return self.sendgrid(path)
            if host.endswith(".ods.opinsights.azure.com"):
                return self.data_collector(host.split(".")[0], path)
            return self.local(path)

    # ---- plain HTTP on 127.0.0.1: instance metadata and the tests' hooks --------------------
    def local(self, path):
        if path == "/metadata/instance" and self.headers.get("Metadata") == "true" and STATE.get("metadata"):
            return self.reply(200, {"compute": STATE["metadata"]})
        if path == "/_state":
            if self.command == "POST":
                STATE.update(json.loads(self.body))
            return self.reply(200, STATE)
        if path == "/_reset" and self.command == "POST":
            load()
            return self.reply(200, {})
        return self.reply(404, {"error": "not found"})

    # ---- Azure AD ---------------------------------------------------------------------------
    def login(self, path):
        parts = path.strip("/").split("/")
        if parts[:2] == ["common", "discovery"]:
            return self.reply(200, {"tenant_discovery_endpoint": "https://login.microsoftonline.com/common/.well-known/openid-configuration",
                                    "api-version": "1.1",
                                    "metadata": [{"preferred_network": "login.microsoftonline.com", "preferred_cache": "login.windows.net",
                                                  "aliases": ["login.microsoftonline.com", "login.windows.net"]}]})
        if len(parts) == 3 and parts[1:] == ["oauth2", "token"] and self.command == "POST":
            form = {k: v[0] for k, v in parse_qs(self.body.decode()).items()}
            tenant = tenant_of(parts[0])
            app = tenant and next((a for a in tenant["apps"] if a["clientId"] == form.get("client_id")), None)
            if not app or app["secret"] != form.get("client_secret"):
                return self.reply(401, {"error": "invalid_client", "error_description": "AADSTS7000215: Invalid client secret or client id."})
            token = uuid.uuid4().hex
            TOKENS[token] = (tenant["id"], app["clientId"])
            now = int(time.time())
            return self.reply(200, {"token_type": "Bearer", "expires_in": 3599, "ext_expires_in": 3599, "expires_on": now + 3599,
                                    "not_before": now, "resource": form.get("resource"), "access_token": token})
        return self.reply(404, {"error": "not_found"})

    # ---- Azure Resource Manager -------------------------------------------------------------
    def arm(self, path):
        auth = self.headers.get("Authorization") or ""
        tenant_id, client_id = TOKENS.get(auth[7:], ("", None)) if auth.startswith("Bearer ") else ("", None)
        tenant = tenant_of(tenant_id)
        if not tenant:
            return self.reply(401, {"error": {"code": "AuthenticationFailed", "message": "Authentication failed."}})
        p = path.rstrip("/").split("/")
        lp = [x.lower() for x in p]
        if lp[1:3] == ["providers", "microsoft.managementpartner"] and len(p) == 5 and self.command == "PUT":
            STATE["partners"].append({"partnerId": p[4], "tenantId": tenant["id"], "clientId": client_id})
            return self.reply(200, {"partnerId": p[4], "tenantId": tenant["id"], "objectId": client_id})
        if lp[1:] == ["subscriptions"]:
            return self.reply(200, {"value": [{"id": "/subscriptions/" + s["subscriptionId"], "subscriptionId": s["subscriptionId"],
                                               "tenantId": tenant["id"], "displayName": s.get("displayName", s["subscriptionId"]),
                                               "state": "Enabled"} for s in tenant["subscriptions"]]})
        subs = [s for s in tenant["subscriptions"] if len(lp) > 2 and s["subscriptionId"].lower() == lp[2]]
        if not subs:
            return self.reply(404, {"error": {"code": "SubscriptionNotFound", "message": path}})
        sub = subs[0]
        if lp[3:] == ["resourcegroups"]:
            return self.reply(200, {"value": [{"id": rg_id(sub, rg), "name": rg["name"], "location": rg["location"],
                                               "type": "Microsoft.Resources/resourceGroups"} for rg in sub["resourceGroups"]]})
        if lp[3:] == ["resources"]:
            wanted = self.query.get("$filter", "").lower()
            return self.reply(200, {"value": [{"id": host_pool_id(sub, rg, hp), "name": hp["name"], "location": rg["location"],
                                               "type": "Microsoft.DesktopVirtualization/hostpools"}
                                              for rg in sub["resourceGroups"] for hp in rg.get("hostPools", [])
                                              if "microsoft.desktopvirtualization/hostpools" in wanted]})
        if lp[3:] == ["providers", "microsoft.compute", "virtualmachines"]:
            return self.reply(200, {"value": [vm_json(sub, rg, vm, False) for rg in sub["resourceGroups"] for vm in rg.get("virtualMachines", [])]})
        rgs = [rg for rg in sub["resourceGroups"] if len(lp) > 4 and lp[3] == "resourcegroups" and rg["name"].lower() == lp[4]]
        if not rgs or len(lp) < 9:
            return self.reply(404, {"error": {"code": "ResourceNotFound", "message": path}})
        rg = rgs[0]
        if lp[5:7] == ["providers", "microsoft.compute"] and lp[7] == "virtualmachines":
            vm = next((v for v in rg.get("virtualMachines", []) if v["name"].lower() == lp[8]), None)
            if not vm:
                return self.reply(404, {"error": {"code": "ResourceNotFound", "message": path}})
            if len(lp) == 10 and self.command == "POST" and lp[9] in ("start", "deallocate"):
                vm["powerState"] = "running" if lp[9] == "start" else "deallocated"
                return self.reply(200)
            if len(lp) == 9 and self.command == "GET":
                return self.reply(200, vm_json(sub, rg, vm, "instanceview" in self.query.get("$expand", "").lower()))
        if lp[5:8] == ["providers", "microsoft.desktopvirtualization", "hostpools"]:
            pool = next((h for h in rg.get("hostPools", []) if h["name"].lower() == lp[8]), None)
            if not pool:
                return self.reply(404, {"error": {"code": "ResourceNotFound", "message": path}})
            if len(lp) == 9 and self.command == "GET":
                return self.reply(200, host_pool_json(sub, rg, pool))
            if len(lp) == 10 and lp[9] == "sessionhosts" and self.command == "GET":
                return self.reply(200, {"value": [session_host_json(sub, rg, pool, h) for h in pool["sessionHosts"]]})
            host = next((h for h in pool["sessionHosts"] if len(lp) == 11 and h["name"].lower() == lp[10]), None)
            if host and self.command == "PATCH":
                host["properties"] = json.loads(self.body).get("properties") or host["properties"]
            if host and self.command in ("GET", "PATCH"):
                return self.reply(200, session_host_json(sub, rg, pool, host))
        return self.reply(404, {"error": {"code": "ResourceNotFound", "message": path}})

    # ---- SendGrid ---------------------------------------------------------------------------
    def sendgrid(self, path):
        if self.headers.get("Authorization") != "Bearer " + STATE["sendgrid"]["apiKey"]:
            return self.reply(401, {"errors": [{"message": "The provided authorization grant is invalid, expired, or revoked"}]})
        if path != "/v3/mail/send" or self.command != "POST":
            return self.reply(404, {"errors": [{"message": "not found"}]})
        mail = json.loads(self.body)
        html = next((c["value"] for c in mail.get("content", []) if c["type"] == "text/html"), None)
        STATE["mails"].append({"from": mail["from"]["email"], "to": [t["email"] for p in mail["personalizations"] for t in p["to"]],
                               "subject": mail["subject"], "html": html})
        return self.reply(202)

    # ---- Log Analytics HTTP Data Collector API ----------------------------------------------
    def data_collector(self, workspace_id, path):
        workspace = next((w for w in STATE.get("workspaces", []) if w["id"] == workspace_id), None)
        if not workspace or path != "/api/logs" or self.command != "POST":
            return self.reply(404, {"Error": "NotFound"})
        to_sign = f"POST\n{len(self.body)}\n{self.headers.get('Content-Type')}\nx-ms-date:{self.headers.get('x-ms-date')}\n/api/logs"
        signature = base64.b64encode(hmac.new(base64.b64decode(workspace["key"]), to_sign.encode(), hashlib.sha256).digest()).decode()
        if self.headers.get("Authorization") != f"SharedKey {workspace_id}:{signature}":
            return self.reply(403, {"Error": "InvalidAuthorization", "Message": "An invalid scheme was specified in the Authorization header"})
        records = json.loads(self.body)
        STATE["logs"].setdefault(self.headers.get("Log-Type"), []).extend(records if isinstance(records, list) else [records])
        return self.reply(200)


if __name__ == "__main__":
    STATE_FILE, RUN_DIR, PORT = sys.argv[1], sys.argv[2], int(sys.argv[3])
    os.makedirs(RUN_DIR, exist_ok=True)
    load()
    CONTEXT = make_certificates(RUN_DIR)
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    server.daemon_threads = True
    print(f"azure-standin: listening on 127.0.0.1:{PORT}", flush=True)
    server.serve_forever()
