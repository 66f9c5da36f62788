"""Part of the ledger server's stand-in: restore.py FILE puts a ledger backup in place of the ledger.

The current ledger is moved into AMANA_DATA/قبل الاستعادة first. A file that is no backup leaves the
ledger as it was: the reason goes to stderr and the exit code is 1.
"""
import datetime
import os
import shutil
import sqlite3
import sys

from ledger import DATA, PATH, TABLES


def tables(path):
    db = sqlite3.connect("file:%s?mode=ro" % path, uri=True)
    try:
        return {name for (name,) in db.execute("SELECT name FROM sqlite_master WHERE type='table'")}
    finally:
        db.close()


def main(backup):
    try:
        valid = TABLES <= tables(backup)
    except sqlite3.Error as error:
        sys.exit("الملف ليس نسخة احتياطية من دفتر أمانة: %s" % error)
    if not valid:
        sys.exit("الملف لا يحوي جداول دفتر أمانة.")
    if os.path.exists(PATH):
        before = os.path.join(DATA, "قبل الاستعادة")
        os.makedirs(before, exist_ok=True)
        shutil.move(PATH, os.path.join(before, "ledger-%s.sqlite3" % datetime.datetime.now().strftime("%Y%m%d-%H%M%S")))
    shutil.copyfile(backup, PATH)


if __name__ == "__main__":
    main(sys.argv[1])
