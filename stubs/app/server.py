"""Stand-in for the ledger server: a small working replacement on Python's standard library.

Serves the ledger page on 127.0.0.1:8765, and with --lan the same pages over HTTPS on port 8766 of
every address, with server.crt and server.key from AMANA_DATA. The licence always answers inactive.
"""
import datetime
import html
import http.server
import json
import os
import ssl
import sys
import threading

from ledger import DATA, PATH, connect

PAGE = """<!DOCTYPE html>
<html lang="ar" dir="rtl"><head><meta charset="utf-8"><title>{title}</title></head><body>
<h1>{title}</h1>
<h2>الحسابات</h2><ul>{accounts}</ul>
<h2>القيود</h2><ul>{entries}</ul>
{tools}
</body></html>"""

TOOLS = """<script>
var digits = 'arab';
function setDigits(d) { digits = d; }
</script>
<button onclick="chrome.webview.postMessage('theme-dark')">الوضع الداكن</button>
<button onclick="chrome.webview.postMessage('theme-light')">الوضع الفاتح</button>
<button onclick="chrome.webview.postMessage('recover-account')">استعادة الحساب</button>
<a href="/">تحديث الدفتر</a>
<a href="/api/print" target="_blank">صفحة الطباعة</a>
<a href="/api/backup">حفظ نسخة احتياطية</a>"""


def page(title, tools):
    db = connect()
    accounts = db.execute("SELECT login, active FROM accounts ORDER BY login").fetchall()
    entries = db.execute("SELECT day, description, amount FROM entries ORDER BY day, id").fetchall()
    db.close()
    return PAGE.format(
        title=title, tools=tools,
        accounts="".join("<li>%s · %s</li>" % (html.escape(login), "نشط" if active else "موقوف") for login, active in accounts),
        entries="".join("<li>%s · %s · %.2f</li>" % (html.escape(day), html.escape(text), amount) for day, text, amount in entries)
        or "<li>لا توجد قيود بعد.</li>").encode("utf-8")


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, body, kind, disposition=None):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        if disposition:
            self.send_header("Content-Disposition", disposition)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0].split("#")[0]
        if path == "/health":
            self.reply(json.dumps({"service": "amana"}).encode(), "application/json")
        elif path == "/api/license":
            self.reply(json.dumps({"active": False}).encode(), "application/json")
        elif path == "/api/print":
            self.reply(page("أمانة · الطباعة", ""), "text/html; charset=utf-8")
        elif path == "/api/backup":
            with open(PATH, "rb") as ledger:
                self.reply(ledger.read(), "application/octet-stream",
                           'attachment; filename="Amana-backup-%s.sqlite3"' % datetime.date.today())
        elif path == "/":
            self.reply(page("دفتر مالية الجامع", TOOLS), "text/html; charset=utf-8")
        else:
            self.send_error(404)


def main():
    connect().close()
    local = http.server.ThreadingHTTPServer(("127.0.0.1", 8765), Handler)
    if "--lan" in sys.argv:
        secure = http.server.ThreadingHTTPServer(("", 8766), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(DATA, "server.crt"), os.path.join(DATA, "server.key"))
        secure.socket = context.wrap_socket(secure.socket, server_side=True)
        threading.Thread(target=secure.serve_forever, daemon=True).start()
    local.serve_forever()


if __name__ == "__main__":
    main()
