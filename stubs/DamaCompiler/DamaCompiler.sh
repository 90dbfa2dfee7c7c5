#!/bin/sh
# Stand-in for the drive program compiler (DamaCompiler.exe) that DriveCompiler writes into its compiler folder and runs.
# Arguments: "<ASCII program>" "<compiler folder>\" Debug|Release; it runs in the compiler folder.
# It does not compile: it writes CompileStat.txt and CompileCode.img in the current folder.
# CompileCode.img: a 48-byte table of twelve little-endian 32-bit words (compilation done = 1,
# code segment address/length, text backup address/length, three symbol tables address/length,
# last address), then the program text as the text backup segment, padded to an even length.
# CompileStat.txt: "Pass 0x<checksum>" (16-bit sum of the image's little-endian 16-bit words),
# or, for a program it cannot read (missing or empty), "Error <line> <code> <message>" and "Fail".

prog="$1"
rm -f CompileStat.txt CompileCode.img

if [ ! -r "$prog" ] || [ ! -s "$prog" ]; then
    printf 'Error 0 1 Cannot read the program (missing or empty): %s\nFail\n' "$prog" > CompileStat.txt
    exit 1
fi

le32()
{
    printf "$(printf '\\%03o\\%03o\\%03o\\%03o' $(($1 & 255)) $(($1 >> 8 & 255)) $(($1 >> 16 & 255)) $(($1 >> 24 & 255)))"
}

size=$(wc -c < "$prog" | tr -d ' ')
last=$((48 + size + size % 2))
{
    le32 1
    le32 48; le32 0
    le32 48; le32 "$size"
    le32 "$last"; le32 0
    le32 "$last"; le32 0
    le32 "$last"; le32 0
    le32 "$last"
    cat "$prog"
    if [ $((size % 2)) -eq 1 ]; then printf '\000'; fi
} > CompileCode.img

sum=$(od -An -v -tu2 CompileCode.img | awk '{ for (i = 1; i <= NF; i++) s += $i } END { printf "%X", s % 65536 }')
printf 'Pass 0x%s\n' "$sum" > CompileStat.txt
