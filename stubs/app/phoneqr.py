"""Part of the ledger server's stand-in: phoneqr.py URL writes a PNG QR image of URL to stdout."""
import sys

import qrcode

qrcode.make(sys.argv[1], box_size=4, border=2).save(sys.stdout.buffer, "PNG")
