// Stand-in for the compiler's default flag definitions; a personality's Flags.h replaces it.
