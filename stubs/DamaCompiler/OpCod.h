// Stand-in for the compiler's default op-code table; a personality's OpCod.h replaces it.
