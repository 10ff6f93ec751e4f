#!/usr/bin/env python3
# Stand-in for the RallaVan time-clock server and the support service (not the real servers):
# a small local HTTP server for development and tests. State is loaded from data.json and
# changed in memory by requests; nothing is written back. It binds 127.0.0.1 only.
#
#   python3 stubs/server.py [--port N] [--data PATH]      (--port 0 picks a free port)
#
# Time clock (RALLAVAN_API = http://127.0.0.1:PORT/): login.php, fitxar.php, fitxatges.php,
# telemetria.php, recursos/anuncios/NAME.png, plus _stub/... inspection calls.
# Support (RALLAVAN_SOPORTE_API = http://127.0.0.1:PORT/soporte/): v1/client/..., photos/NAME.png,
# plus _stub/... calls that play the agents' side.
import argparse, calendar, json, os, random, re, secrets, signal, struct, sys, threading, zlib
from datetime import date, datetime, timedelta, timezone
from email.utils import formatdate, parsedate_to_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

LOCK = threading.Lock()          # one request at a time touches the state
STARTED = int(datetime.now(timezone.utc).timestamp())   # Last-Modified of the pictures

ADS = {"ad_spin.png": (1600, 1200),   # sprite sheet: 48 frames of 200x200, 8 columns
       "ad_box.png": (600, 600), "ad_fob.png": (120, 200),
       "ad_watch_a.png": (760, 400), "ad_watch_b.png": (760, 400),
       "ad_tablet_a.png": (800, 420), "ad_tablet_b.png": (800, 420)}
PNG_CACHE = {}

# ---- state -----------------------------------------------------------------------------------
users = {}          # email -> user dict from data.json (+ "recorded", "generated")
holidays = {}       # "MM-DD" or "YYYY-MM-DD" -> {"es", "ca", "eu"}
tokens = {}         # time-clock token -> email
batches = []        # telemetry batches as received
agents = []         # support agents
rating_rules = {}
sessions = {}       # support token -> externalId
accounts = {}       # externalId -> {"name", "lang"}
tickets = {}        # id -> ticket dict
next_id = [1001]

class Err(Exception):
    def __init__(self, status, text):
        super().__init__(text)
        self.status, self.text = status, text

def load(path):
    with open(path, encoding="utf-8") as f:
        data = json.load(f)
    holidays.update(data.get("holidays", {}))
    agents.extend(data.get("agents", []))
    rating_rules.update(data.get("rating", {}))
    for u in data.get("users", []):
        u["email"] = u["email"].lower()
        u["recorded"] = {d: [{"e": p[0], "s": p[1]} for p in ps] for d, ps in u.get("punches", {}).items()}
        u["generated"] = generate_history(u) if u.get("history") else {}
        users[u["email"]] = u

# ---- calendar --------------------------------------------------------------------------------
def holiday(d):
    return holidays.get(d.isoformat()) or holidays.get(d.strftime("%m-%d"))

def expected(u, d):
    return 0 if holiday(d) else u["minutes"][d.weekday()]

def hm(minutes):
    return "%02d:%02d" % (minutes // 60, minutes % 60)

def generate_history(u):
    # Plausible punches for each past working day of the last 14 months, seeded by the date.
    today = date.today()
    y, m = divmod(today.year * 12 + today.month - 1 - 14, 12)
    d, out = date(y, m + 1, 1), {}
    while d < today:
        minutes = expected(u, d)
        if minutes and d.isoformat() not in u["recorded"]:
            rnd = random.Random(d.isoformat())
            r = rnd.random()
            start = 8 * 60 + rnd.randint(0, 9)
            if r < 0.04:
                ps = []                                             # forgot to punch
            elif r < 0.09:
                ps = [[start, 12 * 60 + rnd.randint(0, 45)]]        # short day
            elif minutes >= 450:                                    # split day with lunch
                ps = [[start, 13 * 60 + 30 + rnd.randint(0, 9)],
                      [14 * 60 + 30 + rnd.randint(0, 9), 8 * 60 + minutes + 60 + rnd.randint(0, 9)]]
            else:
                ps = [[start, 8 * 60 + minutes + rnd.randint(0, 9)]]
            if ps and 0.09 <= r < 0.12:
                ps[-1][1] = None                                    # open punch, no exit
            out[d.isoformat()] = [{"e": hm(a), "s": hm(b) if b is not None else None} for a, b in ps]
        d += timedelta(days=1)
    return out

def punches(u, key):
    return u["recorded"].get(key, u["generated"].get(key, []))

def name_in(names, lang):
    return names.get(lang) or names.get("es") if isinstance(names, dict) else names

# ---- PNG -------------------------------------------------------------------------------------
def png(width, height, rgb):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    row = b"\x00" + bytes(rgb) * width
    return (b"\x89PNG\r\n\x1a\n"
            + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * height, 9))
            + chunk(b"IEND", b""))

def cached_png(key, width, height, rgb):
    if key not in PNG_CACHE:
        PNG_CACHE[key] = png(width, height, rgb)
    return PNG_CACHE[key]

# ---- time-clock server -----------------------------------------------------------------------
def bearer(req, table, text):
    auth = req.headers.get("Authorization", "")
    value = table.get(auth[7:].strip()) if auth.startswith("Bearer ") else None
    if value is None:
        raise Err(401, text)
    return value

def user_of(req):
    return users[bearer(req, tokens, "Sesión caducada")]

def login(req, m):
    f = req.form()
    email, password = f.get("email", "").strip().lower(), f.get("password", "")
    if not email or not password:
        raise Err(400, "Faltan el correo o la contraseña")
    u = users.get(email)
    if u is None or u["password"] != password:
        raise Err(401, "Correo o contraseña incorrectos")
    token = secrets.token_hex(16)
    tokens[token] = email
    return {"token": token, "nom": u["nom"], "email": u["email"], "empresa": u.get("empresa"),
            "centre": u.get("centre"), "caixa": u.get("caixa"), "horari": u.get("horari"),
            "avui": punches(u, date.today().isoformat())}

def fitxar(req, m):
    u = user_of(req)
    now = datetime.now()
    key = now.date().isoformat()
    today = u["recorded"].setdefault(key, [])
    if today and today[-1]["s"] is None:
        today[-1]["s"], accio = now.strftime("%H:%M"), "S"
    else:
        today.append({"e": now.strftime("%H:%M"), "s": None})
        accio = "E"
    return {"data": key, "hora": now.strftime("%H:%M:%S"), "accio": accio, "avui": today}

def fitxatges(req, m):
    u = user_of(req)
    q = req.query()
    try:
        year = int(q.get("any", ""))
        month = int(q["mes"]) if q.get("mes") else None
        first = date(year, month or 1, 1)
    except (ValueError, KeyError):
        raise Err(400, "Parámetros incorrectos")
    last = date(year, month, calendar.monthrange(year, month)[1]) if month else date(year, 12, 31)
    lang, today, dies = q.get("lang", "es"), date.today(), []
    d = first
    while d <= last:
        dies.append({"data": d.isoformat(), "festiu": name_in(holiday(d), lang),
                     "previst": expected(u, d),
                     "fitxatges": punches(u, d.isoformat()) if d <= today else []})
        d += timedelta(days=1)
    return {"dies": dies}

def telemetria(req, m):
    b = req.json()
    if not isinstance(b, dict) or not isinstance(b.get("events"), list):
        raise Err(400, "Lote de telemetría incorrecto")
    batches.append(b)
    return {"ok": True, "received": len(b["events"])}

def anuncio(req, m):
    if m[1] not in ADS:
        raise Err(404, "No encontrado")
    w, h = ADS[m[1]]
    return req.picture(cached_png(m[1], w, h, (224, 224, 224)))

def stub_telemetry(req, m):
    return {"batches": batches}

def stub_punches(req, m):
    u = users.get(req.query().get("email", "").lower())
    if u is None:
        raise Err(404, "Usuario desconocido")
    return {"days": {d: u["recorded"][d] for d in sorted(u["recorded"])}}

def stub_revoke(req, m):
    email = req.form().get("email", "").strip().lower()
    if email not in users:
        raise Err(404, "Usuario desconocido")
    gone = [t for t, e in tokens.items() if e == email]
    for t in gone:
        del tokens[t]
    return {"ok": True, "revoked": len(gone)}

# ---- support service -------------------------------------------------------------------------
def iso_now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"

def account_of(req):
    return bearer(req, sessions, "Sesión de soporte no válida")

def find_agent(name):
    if not name:
        return agents[0]
    for a in agents:
        if a["name"].lower() == str(name).lower():
            return a
    raise Err(400, "Agente desconocido")

def photo_url(a):
    return "photos/%s.png" % a["name"].lower()

def agent_json(name):
    if name is None:
        return None
    a = find_agent(name)
    return {"id": a["id"], "name": a["name"], "isBot": False, "photoUrl": photo_url(a),
            "specialty": a["specialty"]}

def ticket_json(t, full=False):
    out = {k: t[k] for k in ("id", "subject", "category", "status", "lastMessageAt", "typing", "lang", "device")}
    out["agent"] = agent_json(t["agent"])
    if full:
        out["messages"], out["rating"] = t["messages"], t["rating"]
    return out

def own_ticket(req, m):
    t = tickets.get(int(m[1]))
    if t is None or t["externalId"] != account_of(req):
        raise Err(404, "Ticket no encontrado")
    return t

def add_message(t, author, body, agent=None, actions=None, table=None):
    msg = {"id": len(t["messages"]) + 1, "authorType": author,
           "agentName": agent["name"] if agent else None,
           "agentPhotoUrl": photo_url(agent) if agent else None,
           "body": body, "createdAt": iso_now(), "actions": actions or []}
    if table:
        msg["table"] = table
    t["messages"].append(msg)
    t["lastMessageAt"], t["typing"] = msg["createdAt"], None
    return msg

def session(req, m):
    if not req.headers.get("x-api-key"):
        raise Err(401, "Falta la clave de API")
    b = req.json_obj()
    ext = b.get("externalId")
    if not ext:
        raise Err(400, "Falta externalId")
    token = secrets.token_hex(16)
    sessions[token] = ext
    accounts[ext] = {"name": b.get("name"), "lang": b.get("lang")}
    return {"token": token, "expiresInHours": 24, "rating": rating_rules}

def list_tickets(req, m):
    ext = account_of(req)
    mine = [t for t in tickets.values() if t["externalId"] == ext]
    mine.sort(key=lambda t: (t["lastMessageAt"], t["id"]), reverse=True)
    return [ticket_json(t) for t in mine]

def create_ticket(req, m):
    ext = account_of(req)
    b = req.json_obj()
    if not b.get("subject") or not b.get("body"):
        raise Err(400, "Faltan el asunto o el mensaje")
    cat = b.get("category")
    t = {"id": next_id[0], "externalId": ext, "subject": b["subject"],
         "category": cat if cat in ("punches", "account", "app", "other") else "other",
         "status": "abierto", "agent": None, "typing": None, "customerTypingAt": None,
         "lang": b.get("lang") or accounts.get(ext, {}).get("lang"), "device": b.get("device"),
         "attachment": b.get("attachment"), "messages": [], "rating": None, "lastMessageAt": None}
    next_id[0] += 1
    add_message(t, "customer", b["body"])
    tickets[t["id"]] = t
    return {"id": t["id"], "ticket": ticket_json(t)}

def get_ticket(req, m):
    return ticket_json(own_ticket(req, m), full=True)

def post_message(req, m):
    t = own_ticket(req, m)
    body = req.json_obj().get("body")
    if not body:
        raise Err(400, "Falta el mensaje")
    add_message(t, "customer", body)
    t["status"] = "abierto"
    return {"ok": True}

def customer_typing(req, m):
    own_ticket(req, m)["customerTypingAt"] = iso_now()
    return {"ok": True}

def close_ticket(req, m, t=None):
    t = t or own_ticket(req, m)
    t["status"], t["typing"] = "cerrado", None
    return {"ok": True}

def rate_ticket(req, m):
    t = own_ticket(req, m)
    if t["status"] != "cerrado":
        raise Err(409, "Solo se puede valorar un ticket cerrado")
    b = req.json_obj()
    try:
        score = int(b.get("score"))
    except (TypeError, ValueError):
        score = 0
    if not 1 <= score <= rating_rules.get("scaleMax", 5):
        raise Err(400, "Puntuación fuera de rango")
    comment = (b.get("comment") or "").strip() or None
    if rating_rules.get("commentMode") == "obligatorio_bajo" and score < rating_rules.get("commentBelow", 0) and not comment:
        raise Err(400, "Explica el motivo de una puntuación baja")
    t["rating"] = {"score": score, "comment": comment}
    return {"ok": True}

def photo(req, m):
    for a in agents:
        if photo_url(a) == "photos/%s.png" % m[1]:
            return req.picture(cached_png("photo", 96, 96, (176, 190, 197)))
    raise Err(404, "No encontrado")


# The agents' side (people, played by tests or by hand).
def any_ticket(m):
    t = tickets.get(int(m[1]))
    if t is None:
        raise Err(404, "Ticket no encontrado")
    return t

def stub_reply(req, m):
    t, b = any_ticket(m), req.json_obj()
    a = find_agent(b.get("agent"))
    if not b.get("body"):
        raise Err(400, "Falta el mensaje")
    t["agent"] = a["name"]
    add_message(t, "agent", b["body"], a, b.get("actions"), b.get("table"))
    t["status"] = "respondido"
    return {"ok": True}

def stub_typing(req, m):
    t = any_ticket(m)
    t["agent"], t["typing"] = find_agent(req.json_obj().get("agent"))["name"], "agent"
    return {"ok": True}

def stub_close(req, m):
    return close_ticket(req, m, any_ticket(m))

def stub_tickets(req, m):
    out = []
    for t in sorted(tickets.values(), key=lambda t: t["id"]):
        j = ticket_json(t, full=True)
        j.update({k: t[k] for k in ("externalId", "customerTypingAt", "attachment")})
        j["customerName"] = accounts.get(t["externalId"], {}).get("name")
        out.append(j)
    return {"tickets": out}

# ---- HTTP ------------------------------------------------------------------------------------
ROUTES = [
    ("POST", r"login\.php", login),
    ("POST", r"fitxar\.php", fitxar),
    ("GET", r"fitxatges\.php", fitxatges),
    ("POST", r"telemetria\.php", telemetria),
    ("GET", r"recursos/anuncios/([^/]+)", anuncio),
    ("GET", r"_stub/telemetry", stub_telemetry),
    ("GET", r"_stub/punches", stub_punches),
    ("POST", r"_stub/revoke", stub_revoke),
    ("POST", r"soporte/v1/client/session", session),
    ("GET", r"soporte/v1/client/tickets", list_tickets),
    ("POST", r"soporte/v1/client/tickets", create_ticket),
    ("GET", r"soporte/v1/client/tickets/(\d+)", get_ticket),
    ("POST", r"soporte/v1/client/tickets/(\d+)/messages", post_message),
    ("POST", r"soporte/v1/client/tickets/(\d+)/typing", customer_typing),
    ("POST", r"soporte/v1/client/tickets/(\d+)/close", close_ticket),
    ("POST", r"soporte/v1/client/tickets/(\d+)/rating", rate_ticket),
    ("GET", r"soporte/photos/([^/]+)\.png", photo),
    ("GET", r"soporte/_stub/tickets", stub_tickets),
    ("POST", r"soporte/_stub/tickets/(\d+)/reply", stub_reply),
    ("POST", r"soporte/_stub/tickets/(\d+)/typing", stub_typing),
    ("POST", r"soporte/_stub/tickets/(\d+)/close", stub_close),
]

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, and answers "Expect: 100-continue" (.NET sends it)

    def log_message(self, *args):   # quiet
        pass

    def do_GET(self): self.dispatch("GET")
    def do_POST(self): self.dispatch("POST")

    # request helpers
    def body(self):
        return self._body

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body().decode("utf-8")).items()}

    def query(self):
        return {k: v[0] for k, v in parse_qs(urlsplit(self.path).query).items()}

    def json(self):
        try:
            return json.loads(self.body().decode("utf-8") or "null")
        except ValueError:
            raise Err(400, "JSON incorrecto")

    def json_obj(self):
        b = self.json()
        return b if isinstance(b, dict) else {}

    def picture(self, data):
        # PNG bytes for the answer; b"" (304 Not Modified) when the client's copy is current.
        since = self.headers.get("If-Modified-Since")
        try:
            if since and parsedate_to_datetime(since).timestamp() >= STARTED:
                return b""
        except (TypeError, ValueError):
            pass
        return data

    def dispatch(self, method):
        path = urlsplit(self.path).path.lstrip("/")
        # Always consume this request's body (keep-alive: the handler serves several requests).
        self._body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            with LOCK:
                for verb, pattern, fn in ROUTES:
                    m = re.fullmatch(pattern, path)
                    if m and verb == method:
                        result = fn(self, m)
                        break
                else:
                    raise Err(404, "No encontrado")
        except Err as e:
            return self.send(e.status, {"error": e.text})
        if isinstance(result, bytes):
            return self.send_png(result)
        self.send(200, result)

    def send(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def send_png(self, data):
        self.send_response(200 if data else 304)
        self.send_header("Last-Modified", formatdate(STARTED, usegmt=True))
        if data:
            self.send_header("Content-Type", "image/png")
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

def main():
    p = argparse.ArgumentParser(description="Stand-in RallaVan time-clock and support server")
    p.add_argument("--port", type=int, default=8080)
    p.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
    args = p.parse_args()
    load(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    signal.signal(signal.SIGINT, signal.default_int_handler)   # Ctrl-C, even when started in the background
    print("listening on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except (KeyboardInterrupt, SystemExit):
        pass
    finally:
        server.server_close()

if __name__ == "__main__":
    main()
