#!/usr/bin/env python3
"""Stand-in for the noise dosimeter on its serial line.

No device is here, so this answers the program as Instrument (src/InstrumentModel) expects: it
opens a pseudo-terminal, links its slave at the port path given (default /dev/ttyUSB0, a name
that Mono's SerialPort.GetPortNames lists), prints that path and serves until stopped. Mono's
SerialPort needs the LD_PRELOAD library modem_lines_preload.so beside this file to open it.

Commands, each framed <CMD(DATA)>: 003 serial number, 004 model, 005 IS variant, 006 firmware
version, 012 number of results, 013(n) byte length of result n, 008(date,time) sets its clock,
014(0) then 014(1) deletes its results; any other gets ERR. After 013(n), a SNAP NAK packet
starts the transfer of result n in 512-byte data packets, and each ACK packet brings the next.
Each result file holds one result's bytes as the device sends them. --lose-packet N loses the
Nth data packet on the line; --unplug-on CMD goes off the line, as an unplugged instrument does,
when command CMD comes.
"""
import argparse
import os
import pty
import re
import select
import signal
import sys
import tty

SYNC = 0x54
DATA_SIZE = 512
ACK_RESPONSE, NAK_RESPONSE = 2, 3
# Header of a data packet as Snap.SnapPacket lays it out: byte 1 Dab/Sab/Pfb/Ack (ack request),
# byte 2 Cmd/Edm/Ndb (Ndb 14: 512 bytes).
DATA_HEADER = bytes([SYNC, 0x01, 0x0E])
ERR_UNRECOGNIZED_COMMAND = 2
ERR_BAD_DATA = 5


class StandIn:
    def __init__(self, args):
        self.args = args
        self.results = [open(path, "rb").read() for path in args.results]
        self.packets = []
        self.clock = None
        self.packets_sent = 0

    def answer(self, command, data):
        values = {"003": self.args.serial, "004": self.args.model, "005": self.args.is_variant,
                  "006": self.args.firmware, "012": len(self.results)}
        if command in values and data == "":
            return values[command]
        if command == "013" and data.isdigit() and int(data) < len(self.results):
            result = self.results[int(data)]
            self.packets = [result[i:i + DATA_SIZE].ljust(DATA_SIZE, b"\0")
                            for i in range(0, len(result), DATA_SIZE)]
            return len(result)
        if command == "008" and re.fullmatch(r"\d{4}-\d\d-\d\d,\d\d:\d\d:\d\d", data):
            self.clock = data.replace(",", " ")
            print("Clock set to " + self.clock, flush=True)
            return "OK"
        if command == "014" and data in ("0", "1"):
            if data == "1":
                self.results = []
                print("Results deleted", flush=True)
            return "OK"
        code = ERR_BAD_DATA if command in ("013", "008", "014") else ERR_UNRECOGNIZED_COMMAND
        return "ERR,%d" % code

    def serve(self, master):
        buffer = b""
        while True:
            select.select([master], [], [])
            buffer += os.read(master, 4096)
            while buffer:
                if buffer[0] == SYNC:
                    if len(buffer) < 3:
                        break
                    ack = buffer[1] & 0x03
                    buffer = buffer[3:]
                    if ack == NAK_RESPONSE or (ack == ACK_RESPONSE and self.packets):
                        if ack == ACK_RESPONSE:
                            self.packets.pop(0)
                        if self.packets:
                            self.packets_sent += 1
                            if self.packets_sent != self.args.lose_packet:
                                os.write(master, DATA_HEADER + self.packets[0])
                elif buffer[:1] == b"<":
                    end = buffer.find(b">")
                    if end < 0:
                        break
                    message = buffer[1:end].decode("ascii", "replace")
                    buffer = buffer[end + 1:]
                    match = re.fullmatch(r"(\w+)\((.*)\)", message)
                    if match and match.group(1) == self.args.unplug_on:
                        os.close(master)
                        signal.pause()
                    if match:
                        reply = self.answer(match.group(1), match.group(2))
                        os.write(master, ("<%s(%s)>" % (match.group(1), reply)).encode("ascii"))
                else:
                    buffer = buffer[1:]


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("results", nargs="*", help="result files, one result each")
    parser.add_argument("--port", default="/dev/ttyUSB0")
    parser.add_argument("--serial", default="1234")
    parser.add_argument("--model", default="dBadge2")
    parser.add_argument("--is-variant", default="0", choices=["0", "1"])
    parser.add_argument("--firmware", default="1.00")
    parser.add_argument("--lose-packet", type=int, default=0)
    parser.add_argument("--unplug-on")
    args = parser.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.islink(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(slave), args.port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(args.port, flush=True)
    try:
        StandIn(args).serve(master)
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(args.port)


if __name__ == "__main__":
    main()
