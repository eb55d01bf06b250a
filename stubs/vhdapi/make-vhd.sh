#!/usr/bin/env bash
# Makes a fixed VHD that the VHD driver stand-in can mount: <size MB> of disk whose MBR holds one
# partition (type 07, NTFS, by default; e.g. 83 is one the driver does not recognise), then the
# VHD footer; and the folder <file>.p1 that stands for the partition's files.
# Usage: make-vhd.sh <file.vhd> [size MB] [partition type, hex]
set -eu
file=$1 mb=${2:-8} type=${3:-07}
sectors=$((mb * 2048))
count=$((sectors - 2048))
le32() { printf "$(printf '\\x%02x\\x%02x\\x%02x\\x%02x' $(($1 & 255)) $(($1 >> 8 & 255)) $(($1 >> 16 & 255)) $(($1 >> 24 & 255)))"; }
be32() { printf "$(printf '\\x%02x\\x%02x\\x%02x\\x%02x' $(($1 >> 24 & 255)) $(($1 >> 16 & 255)) $(($1 >> 8 & 255)) $(($1 & 255)))"; }
truncate -s 0 "$file"
truncate -s $((mb * 1048576)) "$file"
{ printf "\\x00\\x00\\x00\\x00\\x$type\\x00\\x00\\x00"; le32 2048; le32 $count; } | dd of="$file" bs=1 seek=446 conv=notrunc status=none
printf "\\x55\\xaa" | dd of="$file" bs=1 seek=510 conv=notrunc status=none
{ printf "conectix"; be32 2; be32 65536; printf "\\xff\\xff\\xff\\xff\\xff\\xff\\xff\\xff"; head -c 16 /dev/zero
  be32 0; be32 $((mb * 1048576)); be32 0; be32 $((mb * 1048576)); be32 0; be32 2; head -c 448 /dev/zero; } >> "$file"
mkdir -p "$file.p1"
