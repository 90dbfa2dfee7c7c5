// Stand-in for the compiler's default mnemonic table; a personality's MenemTab.h replaces it.
