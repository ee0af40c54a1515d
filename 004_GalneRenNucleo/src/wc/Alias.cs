// Other names under which the callers reach the hidden-string table wc.ym.
global using Alias = wc;
global using PruebaIncrustada = wc;
