#!/usr/bin/env python3
# Stand-in IC-7300 (a device, not rebuilt): answers CI-V on a pseudo-terminal linked at a /dev/ttyUSB path.
# It echoes every frame, as the CI-V line does, and takes the clock's time (1A 05 00 95 hh mm) and date
# (1A 05 00 94 yy yy mm dd) in BCD: OK (FB) when valid, else NG (FA). It prints each setting it accepts.
# usage: python3 stubs/ic7300.py [/dev/ttyUSB7300]
import os, sys, termios, tty

SPEEDS = {value: name[1:] for name, value in vars(termios).items() if name[0] == "B" and name[1:].isdigit()}
OK, NG = bytes.fromhex("fefee094fbfd"), bytes.fromhex("fefee094fafd")


def bcd(byte):
    if byte >> 4 > 9 or byte & 15 > 9:
        raise ValueError("not BCD")
    return (byte >> 4) * 10 + (byte & 15)


def answer(command, baud):
    try:
        if command[:4] == b"\x1a\x05\x00\x95" and len(command) == 6:
            hour, minute = bcd(command[4]), bcd(command[5])
            if hour < 24 and minute < 60:
                print("time %02d:%02d at %s baud" % (hour, minute, baud), flush=True)
                return OK
        elif command[:4] == b"\x1a\x05\x00\x94" and len(command) == 8:
            year, month, day = bcd(command[4]) * 100 + bcd(command[5]), bcd(command[6]), bcd(command[7])
            if 2000 <= year <= 2099 and 1 <= month <= 12 and 1 <= day <= 31:
                print("date %04d-%02d-%02d at %s baud" % (year, month, day, baud), flush=True)
                return OK
    except ValueError:
        pass
    return NG


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyUSB7300"
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("IC-7300 stand-in on " + link, flush=True)
    pending = b""
    while True:
        pending += os.read(master, 256)
        while b"\xfd" in pending:
            frame, pending = pending.split(b"\xfd", 1)
            frame = frame[frame.find(b"\xfe\xfe"):] + b"\xfd"
            if not frame.startswith(b"\xfe\xfe") or len(frame) < 6:
                continue
            reply = answer(frame[4:-1], SPEEDS.get(termios.tcgetattr(master)[5])) if frame[2] == 0x94 else b""
            os.write(master, frame + reply)


main()
