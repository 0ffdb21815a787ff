/*
 * STAND-IN for the native Parasolid reader cadconvert_native.dll, a CAD kernel that is not here.
 * It has the three functions ParasolidImport.cs calls and reads no geometry: for each output it
 * writes a valid GLB holding one empty node, and it reports one body with no faces, so that an
 * import runs to its end. Built with gcc into cadconvert_native.dll beside MeltaVik.exe.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { double SagMm, AngleDeg; int Target, UseParasolidTwin; } Options;
typedef struct { uint64_t Bytes, Bodies, Faces, FacesMeshed, Triangles; } Summary;
typedef int (*Progress)(void *user, int stage, uint64_t done, uint64_t total, const char *detail);

void cadconvert_default_options(Options *o)
{
    o->SagMm = 0.05; o->AngleDeg = 8; o->Target = 0; o->UseParasolidTwin = 0;
}

static void put32(FILE *f, uint32_t v)
{
    unsigned char b[4] = { v & 255, (v >> 8) & 255, (v >> 16) & 255, (v >> 24) & 255 };
    fwrite(b, 1, 4, f);
}

int cadconvert_convert_many(const char *in, const char *const *outs, size_t n, Options *o,
                            Progress progress, void *user, Summary *s, char **message)
{
    const char *json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"cadconvert stand-in\"},"
                       "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{}]}";
    size_t len = strlen(json), padded = (len + 3) & ~(size_t)3;
    memset(s, 0, sizeof *s);
    *message = NULL;
    FILE *f = fopen(in, "rb");
    if (!f) { *message = strdup("the file could not be opened"); return 2; }
    fseek(f, 0, SEEK_END);
    s->Bytes = (uint64_t)ftell(f);
    fclose(f);
    if (progress) progress(user, 1, 0, n, "reading");
    for (size_t i = 0; i < n; i++) {
        FILE *g = fopen(outs[i], "wb");
        if (!g) { *message = strdup("the GLB could not be written"); return 3; }
        put32(g, 0x46546C67u); put32(g, 2); put32(g, (uint32_t)(12 + 8 + padded));
        put32(g, (uint32_t)padded); put32(g, 0x4E4F534Au);
        fwrite(json, 1, len, g);
        for (size_t k = len; k < padded; k++) fputc(' ', g);
        fclose(g);
        if (progress) progress(user, 1, i + 1, n, outs[i]);
    }
    s->Bodies = 1;
    *message = strdup("this build's reader is a stand-in: it reads no geometry");
    return 0;
}

void cadconvert_string_free(char *text)
{
    free(text);
}
