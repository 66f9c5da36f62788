"""Part of the ledger server's stand-in: reads a login name from stdin and, for an active account,
stores a new reset token in the ledger and prints "#reset=TOKEN"; otherwise it exits with 1."""
import secrets
import sys

from ledger import connect

login = sys.stdin.buffer.readline().decode("utf-8").strip()
db = connect()
if not db.execute("SELECT 1 FROM accounts WHERE login = ? AND active = 1", (login,)).fetchone():
    sys.exit(1)
token = secrets.token_urlsafe(16)
db.execute("UPDATE accounts SET reset_token = ? WHERE login = ?", (token, login))
db.commit()
print("#reset=" + token)
