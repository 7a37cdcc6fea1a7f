#!/usr/bin/env python3
# Stand-in for the Dropbox HTTP API, for the tests and the example. It is not Dropbox.
# One local server answers both hosts under the real paths: the RPC routes of api.dropboxapi.com
# (JSON body in, JSON out) and the content routes of content.dropboxapi.com (argument in the
# Dropbox-API-Arg header, file bytes out, metadata in the Dropbox-API-Result header).
# Everything is served from a real folder (the team's Dropbox) and a JSON state file that keeps
# property templates, property groups and team members. Python 3 standard library only.
#
#   python3 stubs/dropbox_server.py --port PORT --root FOLDER --token TOKEN
#                                   [--page-size N] [--state FILE]
import argparse
import base64
import hashlib
import json
import os
import secrets
import sys
import threading
import time
from functools import partial
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DEFAULT_MEMBER = {"team_member_id": "dbmid:AAA-admin", "account_id": "dbid:AAA-admin",
                  "email": "admin@example.com", "given_name": "Admin", "surname": "User",
                  "role": "team_admin", "status": "active"}
NOT_DOWNLOADABLE = (".paper", ".gdoc", ".gsheet", ".gslides")  # cloud docs: export only
MAX_FIELD_VALUE = 1024


class ApiError(Exception):
    """An answer other than 200: a JSON error (dict body) or plain text (str body)."""
    def __init__(self, status, body):
        super().__init__(status)
        self.status, self.body = status, body


def route_error(tag, inner=None, value=None):
    """HTTP 409 route error as Dropbox writes it: {"error_summary": "path/not_found/..",
    "error": {".tag": "path", "path": {".tag": "not_found"}}} (inner), or a value under the tag."""
    detail, error = inner or value, {".tag": tag}
    if detail:
        error[tag] = {".tag": inner} if inner else value
    summary = tag + "/" + (detail + "/" if detail else "") + ".."
    return ApiError(409, {"error_summary": summary, "error": error})


def bad_input(route, message):
    return ApiError(400, 'Error in call to API function "%s": %s' % (route, message))


def b64(obj):
    return base64.urlsafe_b64encode(json.dumps(obj).encode()).decode().rstrip("=")


def cursor_arg(route, a, keys):
    """Cursors are opaque to clients; here they are base64 JSON holding the position."""
    text = a.get("cursor")
    if not isinstance(text, str):
        raise bad_input(route, "request body: missing required field 'cursor'")
    try:
        c = json.loads(base64.urlsafe_b64decode(text + "=" * (-len(text) % 4)))
    except ValueError:
        c = None
    if not isinstance(c, dict) or set(c) != keys:
        raise bad_input(route, "Invalid \"cursor\" parameter: %r" % text)
    return c


def rfc3339(seconds):
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(seconds))


class Dropbox:
    def __init__(self, root, state_file, page_size):
        self.root, self.state_file, self.page_size = os.path.abspath(root), state_file, page_size
        self.lock = threading.Lock()
        self.hashes = {}
        state = {}
        if os.path.exists(state_file):
            with open(state_file, encoding="utf-8") as f:
                state = json.load(f)
        self.templates = state.get("templates", {})
        self.properties = state.get("properties", {})
        self.members = state.get("members", [])

    def save(self):  # called with self.lock held; write beside, then rename (atomic)
        tmp = "%s.%d.tmp" % (self.state_file, threading.get_ident())
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump({"templates": self.templates, "properties": self.properties,
                       "members": self.members}, f, indent=1)
        os.replace(tmp, self.state_file)

    # ---- folder and metadata -------------------------------------------------------------------
    @staticmethod
    def file_id(path_lower):
        digest = hashlib.sha256(path_lower.encode("utf-8")).digest()[:16]
        return "id:" + base64.urlsafe_b64encode(digest).decode().rstrip("=")

    def walk(self, ap, disp, recursive=True):
        """(absolute path, display path) of the entries of folder ap, sorted by name; a folder
        comes before its contents. Links and other special files are left out."""
        for entry in sorted(os.scandir(ap), key=lambda e: e.name.lower()):
            if entry.is_dir(follow_symlinks=False):
                yield entry.path, disp + "/" + entry.name
                if recursive:
                    yield from self.walk(entry.path, disp + "/" + entry.name)
            elif entry.is_file(follow_symlinks=False):
                yield entry.path, disp + "/" + entry.name

    def resolve(self, route, path, root_ok=False):
        """Dropbox path (case-insensitive) or "id:..." -> (absolute path, display path)."""
        if not isinstance(path, str):
            raise bad_input(route, "request body: missing required field 'path'")
        if path == "" and root_ok:
            return self.root, ""
        if path in ("", "/"):
            raise bad_input(route, 'request body: path: Specify the root folder as an empty string rather '
                                   'than as "/".' if root_ok else "request body: path: The root folder is unsupported.")
        if path.startswith("id:"):
            for ap, disp in self.walk(self.root, ""):
                if self.file_id(disp.lower()) == path:
                    return ap, disp
            raise route_error("path", "not_found")
        if not path.startswith("/"):
            raise bad_input(route, "request body: path: %r did not match pattern "
                                   "'(/(.|[\\r\\n])*|id:.*)|(rev:[0-9a-f]{9,})|(ns:[0-9]+(/.*)?)'" % path)
        ap, disp = self.root, ""
        for part in [p for p in path.split("/") if p]:
            if part in (".", ".."):
                raise route_error("path", "malformed_path")
            names = os.listdir(ap) if os.path.isdir(ap) else []
            match = part if part in names else next((n for n in names if n.lower() == part.lower()), None)
            if match is None or os.path.islink(os.path.join(ap, match)):
                raise route_error("path", "not_found")
            ap, disp = os.path.join(ap, match), disp + "/" + match
        return ap, disp

    def content_hash(self, ap, st):
        key = (ap, st.st_size, st.st_mtime_ns)
        if key not in self.hashes:
            h = hashlib.sha256()
            with open(ap, "rb") as f:
                for block in iter(lambda: f.read(4 << 20), b""):
                    h.update(hashlib.sha256(block).digest())
            self.hashes[key] = h.hexdigest()
        return self.hashes[key]

    def metadata(self, ap, disp):
        st = os.stat(ap)
        name = disp.rsplit("/", 1)[-1]
        meta = {".tag": "folder" if os.path.isdir(ap) else "file", "name": name,
                "path_lower": disp.lower(), "path_display": disp, "id": self.file_id(disp.lower())}
        if meta[".tag"] == "file":
            meta.update({"client_modified": rfc3339(st.st_mtime), "server_modified": rfc3339(st.st_mtime),
                         "rev": hashlib.sha1(("%s:%d:%d" % (disp.lower(), st.st_mtime_ns, st.st_size)).encode())
                         .hexdigest()[:16], "size": st.st_size,
                         "is_downloadable": not name.lower().endswith(NOT_DOWNLOADABLE),
                         "content_hash": self.content_hash(ap, st)})
        return meta

    def groups_of(self, meta):  # property groups are keyed by path_lower (or, if a test wrote so, by id)
        for key in (meta["path_lower"], meta["id"]):
            if key in self.properties:
                return key, self.properties[key]
        return meta["path_lower"], []

    # ---- files routes --------------------------------------------------------------------------
    def list_folder(self, route, a):
        ap, disp = self.resolve(route, a.get("path"), root_ok=True)
        if not os.path.isdir(ap):
            raise route_error("path", "not_folder")
        limit = a.get("limit", self.page_size)
        if not isinstance(limit, int) or not 1 <= limit <= 2000:
            raise bad_input(route, "request body: limit: %r is not within range [1, 2000]" % limit)
        return self.list_page(route, {"p": disp.lower(), "r": bool(a.get("recursive", False)),
                                      "n": min(limit, self.page_size), "o": 0})

    def list_folder_continue(self, route, a):
        return self.list_page(route, cursor_arg(route, a, {"p", "r", "n", "o"}))

    def list_page(self, route, c):
        ap, disp = self.resolve(route, c["p"], root_ok=True)
        if not os.path.isdir(ap):
            raise route_error("path", "not_found")
        items = list(self.walk(ap, disp, c["r"]))
        if c["r"] and disp:  # a recursive listing of a folder starts with the folder itself
            items.insert(0, (ap, disp))
        page = items[c["o"]:c["o"] + c["n"]]
        nxt = dict(c, o=c["o"] + len(page))
        return {"entries": [self.metadata(p, d) for p, d in page], "cursor": b64(nxt),
                "has_more": nxt["o"] < len(items)}

    def get_metadata(self, route, a):
        meta = self.metadata(*self.resolve(route, a.get("path")))
        wanted = a.get("include_property_groups")
        if wanted is not None:
            if not isinstance(wanted, dict) or wanted.get(".tag") != "filter_some" \
                    or not isinstance(wanted.get("filter_some"), list):
                raise bad_input(route, "request body: include_property_groups: expected filter_some")
            for tid in wanted["filter_some"]:
                self.check_template_id(route, "include_property_groups.filter_some", tid)
            with self.lock:
                groups = self.groups_of(meta)[1]
                meta["property_groups"] = [g for g in groups if g["template_id"] in wanted["filter_some"]]
        return meta

    def download(self, route, a, export=False):
        ap, disp = self.resolve(route, a.get("path"))
        if os.path.isdir(ap):
            raise route_error("path", "not_file")
        meta = self.metadata(ap, disp)
        if not export and not meta["is_downloadable"]:
            raise route_error("unsupported_file")
        with open(ap, "rb") as f:
            data = f.read()
        if export:  # the real ExportResult
            meta = {"export_metadata": {"name": meta["name"], "size": len(data),
                                        "export_hash": meta["content_hash"]}, "file_metadata": meta}
        return data, meta

    # ---- file properties -----------------------------------------------------------------------
    @staticmethod
    def check_template_id(route, where, tid):
        if not isinstance(tid, str) or not (tid.startswith("ptid:") or tid.startswith("/")) or len(tid) < 2:
            raise bad_input(route, "request body: %s: %r did not match pattern '(/|ptid:).*'" % (where, tid))

    def check_groups(self, route, groups):
        if not isinstance(groups, list):
            raise bad_input(route, "request body: missing required field 'property_groups'")
        seen = set()
        for i, g in enumerate(groups):
            if not isinstance(g, dict) or not isinstance(g.get("fields"), list):
                raise bad_input(route, "request body: property_groups[%d]: missing required field 'fields'" % i)
            tid = g.get("template_id")
            self.check_template_id(route, "property_groups[%d].template_id" % i, tid)
            if tid in seen:
                raise route_error("duplicate_property_groups")
            seen.add(tid)
            if tid not in self.templates:
                raise route_error("template_not_found", value=tid)
            names = {f["name"] for f in self.templates[tid]["fields"]}
            for f in g["fields"]:
                if not isinstance(f, dict) or not isinstance(f.get("name"), str) \
                        or not isinstance(f.get("value"), str):
                    raise bad_input(route, "request body: property_groups[%d].fields: name and value "
                                           "must be strings" % i)
                if f["name"] not in names:
                    raise route_error("does_not_fit_template")
                if len(f["value"].encode("utf-8")) > MAX_FIELD_VALUE:
                    raise route_error("property_field_too_large")
        return [{"template_id": g["template_id"],
                 "fields": [{"name": f["name"], "value": f["value"]} for f in g["fields"]]} for g in groups]

    def properties_write(self, route, a, overwrite):
        meta = self.metadata(*self.resolve(route, a.get("path")))
        with self.lock:
            new = self.check_groups(route, a.get("property_groups"))
            key, groups = self.groups_of(meta)
            old = {g["template_id"]: g for g in groups}
            for g in new:
                if g["template_id"] in old and not overwrite:
                    raise route_error("property_group_already_exists")
                old[g["template_id"]] = g
            self.properties[key] = list(old.values())
            self.save()
        return None

    # ---- templates -----------------------------------------------------------------------------
    def template_add(self, route, a, scope):
        name, description, fields = a.get("name"), a.get("description"), a.get("fields")
        if not isinstance(name, str) or not isinstance(description, str) or not isinstance(fields, list):
            raise bad_input(route, "request body: name, description and fields are required")
        clean = []
        for i, f in enumerate(fields):
            ftype = f.get("type") if isinstance(f, dict) else None
            if isinstance(ftype, dict):
                ftype = ftype.get(".tag")
            if ftype != "string" or not isinstance(f.get("name"), str) or not isinstance(f.get("description"), str):
                raise bad_input(route, "request body: fields[%d]: needs name, description and type "
                                       "\"string\"" % i)
            clean.append({"name": f["name"], "description": f["description"], "type": {".tag": "string"}})
        if len({f["name"] for f in clean}) != len(clean):
            raise route_error("conflicting_property_names")
        if len(clean) > 32:
            raise route_error("too_many_properties")
        with self.lock:
            tid = "ptid:" + secrets.token_hex(11)
            self.templates[tid] = {"name": name, "description": description, "fields": clean, "scope": scope}
            self.save()
        return {"template_id": tid}

    def template(self, route, tid, scope):
        self.check_template_id(route, "template_id", tid)
        with self.lock:
            t = self.templates.get(tid)
        if t is None or t.get("scope", "team") != scope:
            raise route_error("template_not_found", value=tid)
        return t

    def template_get(self, route, a, scope):
        t = self.template(route, a.get("template_id"), scope)
        return {"name": t["name"], "description": t["description"],
                "fields": [{"name": f["name"], "description": f.get("description", ""),
                            "type": {".tag": "string"}} for f in t["fields"]]}

    def template_list(self, route, a, scope):
        with self.lock:
            return {"template_ids": [tid for tid, t in self.templates.items() if t.get("scope", "team") == scope]}

    # ---- team ----------------------------------------------------------------------------------
    def all_members(self):
        with self.lock:
            return [dict(m) for m in self.members] or [dict(DEFAULT_MEMBER)]

    def member(self, member_id):
        return next((m for m in self.all_members() if m["team_member_id"] == member_id), None)

    @staticmethod
    def profile(m):  # team_member_id FIRST: the connector cuts it out of the raw text
        given, surname = m.get("given_name", ""), m.get("surname", "")
        display = (given + " " + surname).strip()
        return {"team_member_id": m["team_member_id"],
                "account_id": m.get("account_id", "dbid:" + m["team_member_id"].split(":")[-1]),
                "email": m.get("email", ""), "email_verified": True, "secondary_emails": [],
                "status": {".tag": m.get("status", "active")},
                "name": {"given_name": given, "surname": surname, "familiar_name": given,
                         "display_name": display,
                         "abbreviated_name": "".join(w[0] for w in display.split()).upper()},
                "membership_type": {".tag": m.get("membership_type", "full")},
                "joined_on": m.get("joined_on", "2020-01-01T00:00:00Z"), "groups": [],
                "member_folder_id": str(int(hashlib.sha256(m["team_member_id"].encode()).hexdigest()[:8], 16))}

    def get_authenticated_admin(self, route, a):
        admins = [m for m in self.all_members() if m.get("role", "member_only") == "team_admin"]
        if not admins:
            raise route_error("mapping_not_found")
        active = [m for m in admins if m.get("status", "active") == "active"]
        if not active:
            raise route_error("admin_not_active")
        return {"admin_profile": self.profile(active[0])}

    def members_list(self, route, a):
        limit = a.get("limit", 1000)
        if not isinstance(limit, int) or not 1 <= limit <= 1000:
            raise bad_input(route, "request body: limit: %r is not within range [1, 1000]" % limit)
        return self.members_page({"o": 0, "n": limit,
                                  "r": bool(a.get("include_removed", False))})

    def members_continue(self, route, a):
        return self.members_page(cursor_arg(route, a, {"o", "n", "r"}))

    def members_page(self, c):
        ms = [m for m in self.all_members() if c["r"] or m.get("status", "active") != "removed"]
        page = ms[c["o"]:c["o"] + c["n"]]
        nxt = dict(c, o=c["o"] + len(page))
        return {"members": [{"profile": self.profile(m), "role": {".tag": m.get("role", "member_only")}}
                            for m in page], "cursor": b64(nxt), "has_more": nxt["o"] < len(ms)}

    def paper_get_metadata(self, route, a):
        if not isinstance(a.get("doc_id"), str):
            raise bad_input(route, "request body: missing required field 'doc_id'")
        raise route_error("doc_not_found")  # the stand-in holds no Paper docs


def routes(db):
    """route -> (kind, handler). kind: "team" (team token alone), "user" (needs Dropbox-API-Select-User
    or -Select-Admin), "content" (user route, argument in Dropbox-API-Arg, bytes out)."""
    team_tpl_add, team_tpl_get, team_tpl_list = (partial(f, scope="team") for f in
                                                 (db.template_add, db.template_get, db.template_list))
    return {
        "files/list_folder": ("user", db.list_folder),
        "files/list_folder/continue": ("user", db.list_folder_continue),
        "files/get_metadata": ("user", db.get_metadata),
        "files/download": ("content", db.download),
        "files/export": ("content", partial(db.download, export=True)),
        "file_properties/properties/add": ("user", partial(db.properties_write, overwrite=False)),
        "file_properties/properties/overwrite": ("user", partial(db.properties_write, overwrite=True)),
        "file_properties/templates/add_for_team": ("team", team_tpl_add),
        "file_properties/templates/get_for_team": ("team", team_tpl_get),
        "file_properties/templates/list_for_team": ("team", team_tpl_list),
        "team/properties/template/add": ("team", team_tpl_add),    # deprecated aliases
        "team/properties/template/get": ("team", team_tpl_get),
        "team/properties/template/list": ("team", team_tpl_list),
        "file_properties/templates/add_for_user": ("user", partial(db.template_add, scope="user")),
        "file_properties/templates/get_for_user": ("user", partial(db.template_get, scope="user")),
        "file_properties/templates/list_for_user": ("user", partial(db.template_list, scope="user")),
        "team/token/get_authenticated_admin": ("team", db.get_authenticated_admin),
        "team/members/list": ("team", db.members_list),
        "team/members/list/continue": ("team", db.members_continue),
        "paper/docs/get_metadata": ("user", db.paper_get_metadata),
    }


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    db = token = table = None

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():  # trailers
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def header(self, name):
        """Header text. http.server reads headers as Latin-1; a client that put raw UTF-8 in
        Dropbox-API-Arg (instead of \\u escapes) gets its text back."""
        value = self.headers.get(name)
        try:
            return value.encode("latin-1").decode("utf-8") if value else value
        except UnicodeError:
            return value

    def send(self, status, body, ctype, result=None):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        if result is not None:  # json.dumps escapes non-ASCII, as a header needs
            self.send_header("Dropbox-API-Result", json.dumps(result))
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        url = urlsplit(self.path)
        route = url.path[len("/2/"):] if url.path.startswith("/2/") else url.path
        body = self.read_body()
        try:
            if self.headers.get("Authorization", "") != "Bearer " + self.token:
                raise ApiError(401, {"error_summary": "invalid_access_token/..",
                                     "error": {".tag": "invalid_access_token"}})
            if route not in self.table:
                raise ApiError(404, 'Unknown API function: "%s"' % route)
            kind, handler = self.table[route]
            if kind != "team":
                self.select_member(route)
            result = handler(route, self.arguments(route, kind, url, body))
            if kind == "content":
                data, meta = result
                self.send(200, data, "application/octet-stream", meta)
            else:
                self.send(200, json.dumps(result, ensure_ascii=False).encode("utf-8"), "application/json")
        except ApiError as e:
            if isinstance(e.body, str):
                self.send(e.status, e.body.encode(), "text/plain; charset=utf-8")
            else:
                self.send(e.status, json.dumps(e.body, ensure_ascii=False).encode("utf-8"), "application/json")
        except Exception as e:  # a stand-in bug; say so instead of hanging the client
            self.send(500, ("Internal error: %r" % e).encode(), "text/plain; charset=utf-8")

    def arguments(self, route, kind, url, body):
        """Content routes: Dropbox-API-Arg header (or ?arg=). RPC routes: JSON body; an empty body
        falls back to Dropbox-API-Arg, then to {} (no-argument routes send no body). An RPC body
        must be declared JSON, as Dropbox requires."""
        text = body.decode("utf-8", "replace").strip()
        ctype = self.headers.get("Content-Type", "")
        if kind != "content" and text and ctype.split(";")[0].strip().lower() != "application/json" \
                and ctype.replace(" ", "").lower() != "text/plain;charset=dropbox-cors-hack":
            raise bad_input(route, 'Bad HTTP "Content-Type" header: "%s".  Expecting one of "application/json", '
                                   '"application/json; charset=utf-8", "text/plain; charset=dropbox-cors-hack".' % ctype)
        if kind == "content" or not text:
            text = self.header("Dropbox-API-Arg") or (parse_qs(url.query).get("arg") or [""])[0]
        if not text or text == "null":
            return {}
        try:
            args = json.loads(text)
        except ValueError:
            raise bad_input(route, "request body: could not decode input as JSON")
        if not isinstance(args, dict):
            raise bad_input(route, "request body: expected an object")
        return args

    def select_member(self, route):
        """A member named by Dropbox-API-Select-User or Dropbox-API-Select-Admin (which must name an
        admin) must be an active member of the team; without either header the one folder is served."""
        for header in ("Dropbox-API-Select-User", "Dropbox-API-Select-Admin"):
            value = self.header(header)
            if value is None:
                continue
            m = self.db.member(value.strip())
            if m is None:
                raise bad_input(route, 'Invalid value for the "%s" header: %r is not a member of '
                                       'this team.' % (header, value))
            if m.get("status", "active") != "active":
                raise bad_input(route, 'Team member %s is not active.' % value)
            if header.endswith("Admin") and m.get("role", "member_only") != "team_admin":
                raise bad_input(route, 'Team member %s is not an admin.' % value)
            return m

    def log_message(self, fmt, *args):
        sys.stderr.write("dropbox_server: %s\n" % (fmt % args))


def main():
    p = argparse.ArgumentParser(description="Stand-in for the Dropbox API (tests and example).")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--root", required=True, help="folder served as the team's Dropbox")
    p.add_argument("--token", required=True, help="the only accepted Bearer token")
    p.add_argument("--page-size", type=int, default=2000, help="folder entries per page")
    p.add_argument("--state", help="state file (default: ROOT.state.json beside the folder)")
    o = p.parse_args()
    if not os.path.isdir(o.root):
        p.error("--root %s is not a folder" % o.root)
    if o.page_size < 1:
        p.error("--page-size must be at least 1")
    state = o.state or o.root.rstrip("/") + ".state.json"
    Handler.db = Dropbox(o.root, state, o.page_size)
    Handler.token, Handler.table = o.token, routes(Handler.db)
    server = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    server.daemon_threads = True
    print("dropbox_server: serving %s on http://127.0.0.1:%d (state %s)" % (o.root, o.port, state), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
