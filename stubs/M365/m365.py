#!/usr/bin/env python3
# Stand-in for Microsoft's sign-in service (login.microsoftonline.com) and Microsoft Graph
# (graph.microsoft.com), which can't be reached here. It is not the real service: one HTTPS
# server on 127.0.0.1:443 (the hosts file points both names at it) answering only what
# GraphHelper's calls need, written from those calls:
#   login.microsoftonline.com
#     GET  /common/discovery/instance            MSAL's instance discovery (authority validation)
#     GET  /{tenant}[/v2.0]/.well-known/openid-configuration
#     POST /{tenant}/oauth2/v2.0/token            client credentials for the ONE app registration
#          of settings.json (tenantId, clientId, clientSecret); otherwise the service's error JSON:
#          unknown tenant AADSTS900023 (not a GUID/domain) or AADSTS90002, unknown client
#          AADSTS700016, wrong secret AADSTS7000215.
#   graph.microsoft.com (bearer token from above)
#     GET  /v1.0/users                            the users of settings.json
#     PUT  /v1.0/users/{id}/photo/$value          stores the bytes in <photoFolder>/<id>.jpg for a
#          known user (userPrincipalName from settings.json); an unknown one gets a Graph error
#          body (404) whose message is "Accessing identity not a consumer ...".
#     GET  /v1.0/users/{id}/photo/$value          the stored bytes (to check by hand)
# Run: python3 m365.py <settings.json> <cert.pem> <key.pem>   (scripts/m365.sh does it)
import base64, hashlib, hmac, json, os, ssl, sys, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

SETTINGS = json.load(open(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "settings.json")))
LOGIN, GRAPH = "login.microsoftonline.com", "graph.microsoft.com"
USERS = {u.lower(): str(uuid.uuid5(uuid.NAMESPACE_DNS, u.lower())) for u in SETTINGS["users"]}


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def make_token(scope):
    # Opaque to the client; the stand-in checks it with an HMAC keyed by the app's secret.
    claims = {"aud": "https://graph.microsoft.com", "tid": SETTINGS["tenantId"], "appid": SETTINGS["clientId"],
              "scp": scope, "exp": int(time.time()) + 3600}
    body = b64(json.dumps({"typ": "JWT", "alg": "HS256"}).encode()) + "." + b64(json.dumps(claims).encode())
    return body + "." + b64(hmac.new(SETTINGS["clientSecret"].encode(), body.encode(), hashlib.sha256).digest())


def token_valid(header):
    if not header or not header.startswith("Bearer "):
        return False
    token = header[7:]
    body, _, sig = token.rpartition(".")
    expected = b64(hmac.new(SETTINGS["clientSecret"].encode(), body.encode(), hashlib.sha256).digest())
    if not body or not hmac.compare_digest(sig, expected):
        return False
    payload = body.split(".")[1]
    claims = json.loads(base64.urlsafe_b64decode(payload + "=" * (-len(payload) % 4)))
    return claims["exp"] > time.time()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "m365-stand-in"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s %s\n" % (datetime.now().isoformat(timespec="seconds"), self.headers.get("Host", ""), fmt % args))

    def send(self, status, body=b"", ctype="application/json; charset=utf-8"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        if body:
            self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("request-id", str(uuid.uuid4()))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self, method):
        url = urlsplit(self.path)
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        parts = [unquote(p) for p in url.path.split("/") if p]
        if host == LOGIN:
            return self.login(method, parts, parse_qs(url.query))
        if host == GRAPH:
            return self.graph(method, parts)
        self.send(404, {"error": "not_found", "error_description": "unknown host " + host})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    # --- sign-in service -------------------------------------------------------------------
    def aad_error(self, status, error, code, text):
        now = datetime.now(timezone.utc)
        trace, corr = str(uuid.uuid4()), str(uuid.uuid4())
        self.send(status, {
            "error": error,
            "error_description": "AADSTS%d: %s Trace ID: %s Correlation ID: %s Timestamp: %s"
                                 % (code, text, trace, corr, now.strftime("%Y-%m-%d %H:%M:%SZ")),
            "error_codes": [code], "timestamp": now.strftime("%Y-%m-%d %H:%M:%SZ"),
            "trace_id": trace, "correlation_id": corr,
            "error_uri": "https://%s/error?code=%d" % (LOGIN, code)})

    def openid_configuration(self, tenant):
        base = "https://%s/%s" % (LOGIN, tenant)
        return {"issuer": "https://%s/%s/v2.0" % (LOGIN, SETTINGS["tenantId"]),
                "authorization_endpoint": base + "/oauth2/v2.0/authorize",
                "token_endpoint": base + "/oauth2/v2.0/token",
                "jwks_uri": base + "/discovery/v2.0/keys",
                "response_types_supported": ["code", "id_token", "code id_token", "id_token token"],
                "subject_types_supported": ["pairwise"],
                "id_token_signing_alg_values_supported": ["RS256"],
                "token_endpoint_auth_methods_supported": ["client_secret_post", "private_key_jwt", "client_secret_basic"],
                "scopes_supported": ["openid", "profile", "email", "offline_access"],
                "tenant_region_scope": "NA", "cloud_instance_name": "microsoftonline.com"}

    def login(self, method, parts, query):
        if method == "GET" and parts[1:3] == ["discovery", "instance"]:
            endpoint = (query.get("authorization_endpoint") or [""])[0]
            tenant = urlsplit(endpoint).path.strip("/").split("/")[0] if endpoint else "common"
            return self.send(200, {
                "tenant_discovery_endpoint": "https://%s/%s/v2.0/.well-known/openid-configuration" % (LOGIN, tenant),
                "api-version": "1.1",
                "metadata": [{"preferred_network": LOGIN, "preferred_cache": LOGIN, "aliases": [LOGIN]}]})
        if method == "GET" and parts[-2:] == [".well-known", "openid-configuration"]:
            return self.send(200, self.openid_configuration(parts[0]))
        if method == "POST" and len(parts) == 4 and parts[1:] == ["oauth2", "v2.0", "token"]:
            return self.token(parts[0], parse_qs(self.body().decode()))
        self.send(404, {"error": "not_found", "error_description": "The stand-in does not serve " + self.path})

    def token(self, tenant, form):
        get = lambda k: (form.get(k) or [""])[0]
        if tenant.lower() != SETTINGS["tenantId"].lower():
            try:
                uuid.UUID(tenant)
                well_formed = True
            except ValueError:
                well_formed = "." in tenant
            if not well_formed:
                return self.aad_error(400, "invalid_request", 900023,
                                      "Specified tenant identifier '%s' is neither a valid DNS name, nor a valid external domain." % tenant)
            return self.aad_error(400, "invalid_request", 90002,
                                  "Tenant '%s' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud." % tenant)
        if get("grant_type") != "client_credentials":
            return self.aad_error(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type.")
        if get("client_id").lower() != SETTINGS["clientId"].lower():
            return self.aad_error(400, "unauthorized_client", 700016,
                                  "Application with identifier '%s' was not found in the directory '%s'. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You may have sent your authentication request to the wrong tenant." % (get("client_id"), tenant))
        if get("client_secret") != SETTINGS["clientSecret"]:
            return self.aad_error(401, "invalid_client", 7000215,
                                  "Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '%s'." % SETTINGS["clientId"])
        scope = get("scope")
        if not scope.endswith("/.default"):
            return self.aad_error(400, "invalid_scope", 1002012, "The provided value for scope %s is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI)." % scope)
        self.send(200, {"token_type": "Bearer", "expires_in": 3599, "ext_expires_in": 3599,
                        "access_token": make_token(scope)})

    # --- Graph -------------------------------------------------------------------------------
    def graph_error(self, status, code, message):
        self.send(status, {"error": {"code": code, "message": message, "innerError": {
            "date": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S"),
            "request-id": str(uuid.uuid4()), "client-request-id": self.headers.get("client-request-id") or str(uuid.uuid4())}}})

    def user_key(self, user_id):
        user_id = user_id.lower()
        if user_id in USERS:
            return user_id
        return next((upn for upn, oid in USERS.items() if oid == user_id), None)

    def graph(self, method, parts):
        if not token_valid(self.headers.get("Authorization")):
            return self.graph_error(401, "InvalidAuthenticationToken", "Access token validation failure.")
        if parts[:1] != ["v1.0"]:
            return self.graph_error(400, "BadRequest", "Invalid version.")
        if method == "GET" and parts == ["v1.0", "users"]:
            return self.send(200, {"@odata.context": "https://%s/v1.0/$metadata#users" % GRAPH,
                                   "value": [{"id": oid, "userPrincipalName": upn, "mail": upn,
                                              "displayName": upn.split("@")[0]} for upn, oid in USERS.items()]})
        if len(parts) == 5 and parts[1] == "users" and parts[3:] == ["photo", "$value"] and method in ("PUT", "GET"):
            data = self.body() if method == "PUT" else b""
            upn = self.user_key(parts[2])
            if upn is None:
                return self.graph_error(404, "ErrorInvalidUser",
                                        "Accessing identity not a consumer. The requested user '%s' is invalid." % parts[2])
            path = os.path.join(SETTINGS["photoFolder"], upn + ".jpg")
            if method == "GET":
                if not os.path.exists(path):
                    return self.graph_error(404, "ImageNotFound", "The photo wasn't found.")
                return self.send(200, open(path, "rb").read(), "image/jpeg")
            if not data:
                return self.graph_error(400, "ErrorInvalidRequest", "The request body is empty.")
            os.makedirs(SETTINGS["photoFolder"], exist_ok=True)
            with open(path + ".tmp", "wb") as f:
                f.write(data)
            os.replace(path + ".tmp", path)
            return self.send(200)
        self.graph_error(400, "BadRequest", "Resource not found for the segment '%s'." % (parts[1] if len(parts) > 1 else ""))


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # TLS handshake in the request's own thread, so one slow client doesn't hold the others.
        request.settimeout(60)
        super().finish_request(self.tls.wrap_socket(request, server_side=True), client_address)


if __name__ == "__main__":
    server = Server((os.environ.get("M365_ADDRESS", "127.0.0.1"), int(os.environ.get("M365_PORT", "443"))), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(sys.argv[2], sys.argv[3])
    sys.stderr.write("m365 stand-in on https://%s:%d\n" % server.server_address)
    server.serve_forever()
