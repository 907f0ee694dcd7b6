#!/usr/bin/env python3
"""Stand-in for a MetaTrader terminal: plays one terminal (a SystemID) on the bridge account 73
through the MTDataEx.dll bridge stand-in, and prints each record it receives.

Usage: python3 stubs/terminal.py SYSTEMID [path to MTDataEx.dll]
Commands, one a line: open SYMBOL | close SYMBOL (a chart: the relation), add SYMBOL,
remove SYMBOL (its reply is shown), update (the symbol list), quit.
"""
import ctypes
import os
import sys
import threading
import time

ACCOUNT = 73
ADD_SYMBOL, REMOVE_SYMBOL, UPDATE_SYMBOL_LIST = 1, 2, 3  # as MTCommandType in src/


class Record(ctypes.Structure):
    _fields_ = [("Symbol", ctypes.c_char * 16)] + [(n, ctypes.c_int) for n in ("Day", "Month", "Year", "Hour", "Min", "Sec")] + \
               [("Ask", ctypes.c_double), ("Bid", ctypes.c_double), ("Message", ctypes.c_int)]


class Reply(ctypes.Structure):
    _fields_ = [("TransReply", ctypes.c_int), ("ReplyParam", ctypes.c_double)]


system = int(sys.argv[1])
here = os.path.dirname(os.path.abspath(__file__))
bridge = ctypes.CDLL(sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, "..", "src", "bin", "Debug", "net48", "MTDataEx.dll"))
bridge.SetCommand.argtypes = [ctypes.c_int] * 3 + [ctypes.c_char_p, ctypes.c_int] + [ctypes.c_double] * 5
waiting = {}  # TransID of a removal -> its symbol
trans = int(time.time()) % 100000 * 10


def receive():
    record, reply = Record(), Reply()
    while True:
        while bridge.GetData(system, ctypes.byref(record)):
            r = record
            print(f"{r.Symbol.decode()} {r.Day:02}.{r.Month:02}.{r.Year} {r.Hour:02}:{r.Min:02}:{r.Sec:02} "
                  f"ask {r.Ask} bid {r.Bid} message {r.Message}", flush=True)
        for t, symbol in list(waiting.items()):
            if bridge.GetReply(system, t, ACCOUNT, ctypes.byref(reply)):
                print(f"reply to remove {symbol}: {reply.TransReply}", flush=True)
                del waiting[t]
        time.sleep(0.1)


threading.Thread(target=receive, daemon=True).start()
for line in sys.stdin:
    words = line.split() + [""]
    command, symbol = words[0], words[1].encode()
    if command == "open":
        bridge.SetRelation(system, ACCOUNT, symbol)
    elif command == "close":
        bridge.DeleteRelation(system, ACCOUNT, symbol)
    elif command in ("add", "remove", "update"):
        trans += 1
        kind = {"add": ADD_SYMBOL, "remove": REMOVE_SYMBOL, "update": UPDATE_SYMBOL_LIST}[command]
        if kind == REMOVE_SYMBOL:
            waiting[trans] = words[1]
        bridge.SetCommand(system, trans, ACCOUNT, symbol, kind, 0, 0, 0, 0, 0)
    elif command == "quit":
        break
    elif command:
        print("commands: open SYMBOL, close SYMBOL, add SYMBOL, remove SYMBOL, update, quit", flush=True)
