#!/usr/bin/env bash
# Set-up for building and running the print helper here: Mono, Xvfb, CUPS and the CUPS queues
# Oficina (default, stopped so that jobs stay queued) and Etiquetas. Run as root; safe to run again.
set -euo pipefail

paquetes=(mono-devel libmono-system-windows-forms4.0-cil xvfb xauth cups libcups2-dev make)
faltan=()
for p in "${paquetes[@]}"; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || faltan+=("$p")
done
if [ ${#faltan[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${faltan[@]}"
fi

for _ in $(seq 1 50); do
    lpstat -r 2>/dev/null | grep -q "is running" && break
    pgrep -x cupsd >/dev/null || cupsd
    sleep 0.2
done
lpstat -r | grep -q "is running"

if ! lpstat -p Oficina >/dev/null 2>&1; then
    lpadmin -p Oficina -E -v file:///dev/null -m drv:///sample.drv/generic.ppd
    lpadmin -d Oficina
    cupsdisable Oficina
fi
if ! lpstat -p Etiquetas >/dev/null 2>&1; then
    lpadmin -p Etiquetas -E -v file:///dev/null -m drv:///sample.drv/generpcl.ppd
fi
