// Stand-in for the compiler's default system function table; a personality's Sys_Funcs.h replaces it.
