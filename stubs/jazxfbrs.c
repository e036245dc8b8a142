/* A stand-in for the native format library jazxfbrs.dll, which can't be had here. It holds the
   three functions GARRETRAFormatter calls and the formats the formatter names: $ (character),
   BEST and F (numeric). Built with gcc -shared -fPIC into libjazxfbrs.so (see jazxfbrs.targets). */
#include <stdio.h>
#include <string.h>
#include <strings.h>

typedef struct
{
    short fwmin, fwmax, fwdef, fjust, fdmin, fdmax, fddef, fmdef;
} FATTRSTR;

typedef union
{
    double *floc;
    unsigned char *uloc;
} LOCATION;

typedef struct
{
    int w;
    int d;
    LOCATION from;
    int fromw;
    LOCATION to;
    int tow;
    int retw;
} WZ_FMTPAR;

typedef struct
{
    const char *name;
    FATTRSTR attrs;
} FORMAT;

enum { CHARACTER, BEST, FIXED };

static FORMAT formats[] =
{
    [CHARACTER] = { "$", { 1, 32767, 8, 0, 0, 0, 0, 0 } },
    [BEST] = { "BEST", { 1, 32, 12, 1, 0, 0, 0, 0 } },
    [FIXED] = { "F", { 1, 32, 12, 1, 0, 31, 0, 0 } },
};

int xfinit(void)
{
    return 0;
}

int xfname(unsigned char *name, int namelen, unsigned char type, FATTRSTR *attrs, char **code)
{
    for (int i = 0; i < sizeof formats / sizeof formats[0]; i++)
    {
        if (strlen(formats[i].name) == namelen && strncasecmp(formats[i].name, (char *)name, namelen) == 0)
        {
            *attrs = formats[i].attrs;
            *code = (char *)&formats[i];
            return 0;
        }
    }
    return 1;
}

int xffmt(WZ_FMTPAR *p, char *code)
{
    FORMAT *format = (FORMAT *)code;
    FATTRSTR *a = &format->attrs;
    int w = p->w, d = p->d, fits = 0;
    if (w < a->fwmin || w > a->fwmax || w > p->tow || (a->fdmax > 0 && (d < a->fdmin || d > a->fdmax)))
        return 1;
    p->retw = w;
    if (format == &formats[CHARACTER])
    {
        int n = p->fromw < w ? p->fromw : w;
        memcpy(p->to.uloc, p->from.uloc, n);
        memset(p->to.uloc + n, ' ', w - n);
        return 0;
    }
    /* F takes fewer decimals when the number does not fit; BEST the most precise of the plain
       and exponent forms that %g chooses, up to the 15 digits a double holds. */
    char text[400], out[40];
    double value = *p->from.floc;
    int fixed = format == &formats[FIXED];
    for (int precision = fixed ? d : 15; precision >= 0 && !fits; precision--)
        fits = snprintf(text, sizeof text, fixed ? "%.*f" : "%.*G", precision, value) <= w;
    if (!fits)
        memset(text, '*', w), text[w] = 0;
    snprintf(out, sizeof out, "%*s", w, text);
    memcpy(p->to.uloc, out, w < p->tow ? w + 1 : w);
    return 0;
}
