"""Part of the ledger server's stand-in: where the ledger file lies, and its tables."""
import os
import sqlite3

DATA = os.environ["AMANA_DATA"]
PATH = os.path.join(DATA, "ledger.sqlite3")
TABLES = {"accounts", "entries"}


def connect():
    """Opens the ledger, creating it with one active account "admin" on first use."""
    fresh = not os.path.exists(PATH)
    os.makedirs(DATA, exist_ok=True)
    db = sqlite3.connect(PATH)
    if fresh:
        db.executescript("""
            CREATE TABLE accounts(login TEXT PRIMARY KEY, active INTEGER NOT NULL, reset_token TEXT);
            CREATE TABLE entries(id INTEGER PRIMARY KEY, day TEXT NOT NULL, description TEXT NOT NULL, amount REAL NOT NULL);
            INSERT INTO accounts(login, active) VALUES('admin', 1);""")
    return db
