#!/usr/bin/env python3
"""Stand-in for the water rocket's board: computes a simple flight (water thrust, then ballistic
with drag, landing, next launch) and sends one JSON telemetry frame per UDP datagram to
127.0.0.1 at about 50 Hz. Usage: rocket_sim.py [port]  (default 5005)."""
import json, math, socket, sys, time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5005
MASS, WATER, NOZZLE, DRAG, PRESSURE = 0.35, 0.6, 0.01, 0.0005, 4.0e5   # kg, kg, m, kg/m, Pa
DT, G = 0.02, 9.81
AREA = math.pi * NOZZLE ** 2 / 4

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
t = alt = vz = 0.0
water = WATER
while True:
    if water > 0:   # thrust: water leaves the nozzle at the speed its pressure gives
        pressure = PRESSURE * water / WATER
        speed = math.sqrt(2 * pressure / 1000.0)
        thrust = 1000.0 * AREA * speed * speed
        water = max(0.0, water - 1000.0 * AREA * speed * DT)
    else:
        thrust = 0.0
    mass = MASS + water
    az = (thrust - DRAG * vz * abs(vz)) / mass - G
    vz += az * DT
    alt += vz * DT
    t += DT
    if alt < 0:   # landed: the next launch follows
        alt, vz, az = 0.0, 0.0, 0.0
        if water == 0 and t > 1:
            t, water = 0.0, WATER
    frame = {"t": round(t, 3), "alt": round(alt, 3), "vz": round(vz, 3), "az": round(az, 3),
             "water": round(water, 4), "params": {"mass": MASS, "water": WATER}}
    sock.sendto(json.dumps(frame).encode(), ("127.0.0.1", PORT))
    time.sleep(DT)
