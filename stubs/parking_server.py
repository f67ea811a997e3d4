#!/usr/bin/env python3
"""대역(stand-in): 파킹 서버의 NVR API. 계정·카메라는 사람이 고칠 수 있는 JSON 파일에서 읽고,
토큰·카메라 점유(claim)·하트비트는 메모리에만 둔다(다시 켜면 예전 토큰은 401).

    python3 stubs/parking_server.py [--host 127.0.0.1] [--port 8700] [--data stubs/parking_data.json]
"""
import argparse
import json
import os
import secrets
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ap = argparse.ArgumentParser()
ap.add_argument("--host", default="127.0.0.1")
ap.add_argument("--port", type=int, default=8700)
ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "parking_data.json"))
args = ap.parse_args()

with open(args.data, encoding="utf-8") as f:
    DATA = json.load(f)
CAMERAS = {c["id"]: c for c in DATA["cameras"]}
# camera id -> {"nvr_id", "nvr_label"}; 데이터 파일의 held_by가 처음 값
HOLDS = {c["id"]: dict(c["held_by"]) for c in DATA["cameras"] if c.get("held_by")}
TOKENS = {}      # token -> account
HEARTBEATS = {}  # camera id -> 마지막 보고 시각


class Handler(BaseHTTPRequestHandler):
    # 연결 재사용(keep-alive)을 제대로 알린다. HTTP/1.0 응답을 재사용하던 클라이언트가 닫힌 연결에서 실패했다.
    protocol_version = "HTTP/1.1"

    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")

    def account(self):
        auth = self.headers.get("Authorization", "")
        return TOKENS.get(auth[7:]) if auth.startswith("Bearer ") else None

    def mine(self, acc):
        return [CAMERAS[i] for i in acc["cameras"] if i in CAMERAS]

    def do_POST(self):
        path = urlparse(self.path).path
        body = self.body()  # 401로 답할 때도 본문을 다 읽어야 이어지는 요청이 깨지지 않는다
        if path in ("/api/user/login", "/api/admin/login"):
            form = {k: v[0] for k, v in parse_qs(body).items()}
            kind = "admin" if path.startswith("/api/admin") else "user"
            acc = next((a for a in DATA["accounts"] if a["kind"] == kind and a["username"] == form.get("username")
                        and a["password"] == form.get("password")), None)
            if acc is None:
                return self.reply(401, {"detail": "아이디 또는 비밀번호가 일치하지 않습니다."})
            token = secrets.token_hex(16)
            TOKENS[token] = acc
            return self.reply(200, {"access_token": token, "token_type": "bearer"})
        acc = self.account()
        if acc is None:
            return self.reply(401, {"detail": "인증이 필요합니다."})
        req = json.loads(body or "{}")
        nvr_id, ids = req.get("nvr_id", ""), req.get("camera_ids", [])
        allowed = {c["id"] for c in self.mine(acc)}
        if path == "/api/nvr/claim":
            result = {"claimed": [], "conflicts": [], "skipped": []}
            for i in ids:
                hold = HOLDS.get(i)
                if i not in allowed:
                    result["skipped"].append(i)
                elif hold and hold["nvr_id"] != nvr_id:
                    result["conflicts"].append({"id": i, "nvr_label": hold["nvr_label"], "name": CAMERAS[i]["name"]})
                else:
                    HOLDS[i] = {"nvr_id": nvr_id, "nvr_label": req.get("nvr_label", "")}
                    result["claimed"].append(i)
            print(f"[claim] {nvr_id}: {result}", flush=True)
            return self.reply(200, result)
        if path == "/api/nvr/release":
            released = [i for i in ids if HOLDS.get(i, {}).get("nvr_id") == nvr_id]
            for i in released:
                del HOLDS[i]
            print(f"[release] {nvr_id}: 해제 {released}", flush=True)
            return self.reply(200, {"released": released})
        if path == "/api/nvr/heartbeat":
            now = time.strftime("%Y-%m-%d %H:%M:%S")
            for i in ids:
                HEARTBEATS[i] = now
            names = ", ".join(f"{i}({CAMERAS[i]['name']})" if i in CAMERAS else str(i) for i in ids)
            print(f"[heartbeat] {now} {nvr_id}: 녹화 중 {names}", flush=True)
            return self.reply(200, {"ok": True})
        self.reply(404, {"detail": "없는 주소입니다."})

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/api/nvr/cameras":
            return self.reply(404, {"detail": "없는 주소입니다."})
        acc = self.account()
        if acc is None:
            return self.reply(401, {"detail": "인증이 필요합니다."})
        nvr_id = parse_qs(url.query).get("nvr_id", [""])[0]
        out = []
        for c in self.mine(acc):
            if not c.get("rtsp_url"):
                continue
            hold = HOLDS.get(c["id"])
            out.append({k: c.get(k, "") for k in ("id", "lot_name", "zone_name", "name", "rtsp_url", "rtsp_enabled")}
                       | {"nvr_label": hold["nvr_label"] if hold else None,
                          "claimed_by_me": bool(hold) and hold["nvr_id"] == nvr_id,
                          "claimed_by_other": bool(hold) and hold["nvr_id"] != nvr_id})
        self.reply(200, out)

    def log_message(self, fmt, *a):
        print(f"{self.address_string()} {fmt % a}", flush=True)


print(f"파킹 서버 대역: http://{args.host}:{args.port} (데이터 {args.data})", flush=True)
ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()
