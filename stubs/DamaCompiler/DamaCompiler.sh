#!/bin/sh
# Stand-in for the drive program compiler (DamaCompiler.exe) that DriveCompiler writes into its compiler folder and runs.
# Arguments: "<ASCII program>" "<compiler folder>\" Debug|Release; it runs in the compiler folder.
# It does not compile: it writes CompileStat.txt and CompileCode.img in the current folder.
# CompileCode.img, in the layout the library's program upload (ProgramWriter) reads back:
# a 48-byte table of twelve 32-bit words (compilation done = 1, code segment address/length,
# text backup address/length at bytes 12/16, three symbol tables address/length, last address),
# then the text backup segment: 82 zero bytes, then the program text with two bytes (NUL, CR)
# after each newline on Gold and Titan, one (NUL) on SimplIQ (ProgramWriter drops them), padded
# to an even length. Release mode stores no text backup (length 0: "Release mode or not exist").
# Byte order (chosen here): SimplIQ, 16-bit words high byte first and 32-bit values low word
# first; Gold and Titan, the same image with the two bytes of every 16-bit word swapped (32-bit
# values little endian, text in swapped pairs). The family is the one the personality's Flags.h
# names ("SimplIQ" or another); the bundled default headers, used when no personality is
# applied, are SimplIQ's.
# CompileStat.txt: "Pass 0x<checksum>" (16-bit sum of the image's little-endian 16-bit words),
# or, for a program it cannot read (missing or empty), "Error <line> <code> <message>" and "Fail".

prog="$1"
rm -f CompileStat.txt CompileCode.img

if [ ! -r "$prog" ] || [ ! -s "$prog" ]; then
    printf 'Error 0 1 Cannot read the program (missing or empty): %s\nFail\n' "$prog" > CompileStat.txt
    exit 1
fi

case "$(cat Flags.h 2>/dev/null)" in
    *[Ss][Ii][Mm][Pp][Ll][Ii][Qq]*) swap=simpliq ;;
    *) swap=gold ;;
esac
if [ "$swap" = simpliq ]; then pad='\000'; padlen=1; else pad='\000\r'; padlen=2; fi

# A 32-bit value in SimplIQ order: low word first, each word high byte first.
word32()
{
    printf "$(printf '\\%03o\\%03o\\%03o\\%03o' $(($1 >> 8 & 255)) $(($1 & 255)) $(($1 >> 24 & 255)) $(($1 >> 16 & 255)))"
}

# The program text with NUL and CR (SimplIQ: NUL) after each newline.
text()
{
    od -An -v -to1 "$prog" | tr -s ' ' '\n' | while read -r o; do
        [ -n "$o" ] || continue
        printf '%b' "\\0$o"
        if [ "$o" = 012 ]; then printf "$pad"; fi
    done
}

size=0
if [ "$3" != "Release" ]; then
    lines=$(tr -cd '\n' < "$prog" | wc -c | tr -d ' ')
    size=$((82 + $(wc -c < "$prog" | tr -d ' ') + padlen * lines))
fi
last=$((48 + size + size % 2))
{
    word32 1
    word32 48; word32 0
    word32 48; word32 "$size"
    word32 "$last"; word32 0
    word32 "$last"; word32 0
    word32 "$last"; word32 0
    word32 "$last"
    if [ "$size" -ne 0 ]; then
        head -c 82 /dev/zero
        text
        if [ $((size % 2)) -eq 1 ]; then printf '\000'; fi
    fi
} > CompileCode.tmp
if [ "$swap" = gold ]; then
    dd if=CompileCode.tmp of=CompileCode.img conv=swab 2>/dev/null
    rm -f CompileCode.tmp
else
    mv CompileCode.tmp CompileCode.img
fi

sum=$(od -An -v -tu2 CompileCode.img | awk '{ for (i = 1; i <= NF; i++) s += $i } END { printf "%X", s % 65536 }')
printf 'Pass 0x%s\n' "$sum" > CompileStat.txt
