// Stand-in for the compiler's default flag definitions (SimplIQ's); a personality's Flags.h replaces it.
