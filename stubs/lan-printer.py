# Stand-in for a LAN receipt printer: listens on 127.0.0.1:9100 only and saves what each
# connection sends to job-N.prn in the folder given as its argument. Connections that send
# nothing (a network scan's probes) leave no file.
import os
import socket
import sys

folder = sys.argv[1]
os.makedirs(folder, exist_ok=True)
server = socket.create_server(("127.0.0.1", 9100))
jobs = 0
while True:
    connection, _ = server.accept()
    with connection:
        data = b""
        while chunk := connection.recv(4096):
            data += chunk
    if data:
        jobs += 1
        with open(os.path.join(folder, "job-%d.prn" % jobs), "wb") as job:
            job.write(data)
        print("LAN printer: job-%d.prn, %d bytes" % (jobs, len(data)), flush=True)
