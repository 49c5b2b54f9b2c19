/* Stand-in for the renderer's native scene bridge, solidworks_sceneapi_wrapper.dll (not the real
 * bridge, and no renderer): every entry point that SceneApiWrapper.setup binds, each writing the
 * call as one text line, its name and all its arguments, into the open link or scene file.
 * The live link goes to the file named by SCENE_LINK_FILE (appended to); openFile writes a scene
 * file. Strings come as UTF-16 (LPWStr) or UTF-8 (plain), bools as 4-byte ints. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint16_t wchar;

static FILE *out;             /* the open link or scene file */
static int linked;            /* out is the live link */
static int nextId;            /* ids handed out for triangle and NURBS objects */
static int awaitRoot;         /* the next beginGroup is the root group of a live link */
static char lastModel[1024];  /* root group of the model the link last received */

/* UTF-16 to UTF-8, in one of four rotating buffers. */
static const char *u8(const wchar *s)
{
    static char bufs[4][4096];
    static int which;
    char *b = bufs[which = (which + 1) % 4], *p = b;
    for (; s && *s && p < b + sizeof bufs[0] - 5; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return b;
}

static void line(const char *fmt, ...)
{
    va_list ap;
    if (!out) return;
    va_start(ap, fmt);
    vfprintf(out, fmt, ap);
    va_end(ap);
    fputc('\n', out);
    fflush(out);
}

static void doubles(const char *name, int head, const double *v, int n)
{
    if (!out) return;
    if (head >= 0) fprintf(out, "%s %d [", name, head); else fprintf(out, "%s [", name);
    for (int i = 0; i < n; i++) fprintf(out, i ? " %.9g" : "%.9g", v[i]);
    line("]");
}

EXPORT int connectToKeyshot(const wchar *name, char *str, int len, int upVector, float meterScale, int minVersion, int maxVersion, int update, const wchar *activeCameraName, int id, const char *currentVersion)
{
    const char *path = getenv("SCENE_LINK_FILE");
    if (!path || !*path) {
        snprintf(str, len, "No KeyShot renderer was found (SCENE_LINK_FILE is not set).");
        return -3; /* luxERROR_KEYSHOT_EXECUTABLE_NOT_FOUND */
    }
    if (out) fclose(out);
    out = fopen(path, "a");
    if (!out) {
        snprintf(str, len, "Could not open the link %s: %s", path, strerror(errno));
        return -4; /* luxERROR_COULD_NOT_START_KEYSHOT */
    }
    linked = awaitRoot = 1;
    snprintf(str, len, "11.0");
    line("connect \"%s\" up=%d meterScale=%g versions=%d-%d update=%d camera=\"%s\" id=%d version=\"%s\"", u8(name), upVector, meterScale, minVersion, maxVersion, update, u8(activeCameraName), id, currentVersion ? currentVersion : "");
    return 0;
}

EXPORT void disconnect(void)
{
    line("disconnect");
    if (out && linked) fclose(out), out = NULL;
}

EXPORT int openFile(const wchar *file, const wchar *name, int upVector, float meterScale, const wchar *activeCamName, int id)
{
    if (out) fclose(out);
    linked = awaitRoot = 0;
    out = fopen(u8(file), "w");
    if (!out) return -1;
    line("openFile \"%s\" \"%s\" up=%d meterScale=%g camera=\"%s\" id=%d", u8(file), u8(name), upVector, meterScale, u8(activeCamName), id);
    return 0;
}

EXPORT void closeFile(void)
{
    line("closeFile");
    if (out && !linked) fclose(out), out = NULL;
}

EXPORT int probeKeyShot(const wchar *name, int minVersion, int maxVersion, int update, int *hadModel)
{
    const char *n = u8(name);
    *hadModel = *n && strcmp(n, lastModel) == 0;
    line("probeKeyShot \"%s\" versions=%d-%d update=%d hadModel=%d", n, minVersion, maxVersion, update, *hadModel);
    return 0;
}

EXPORT void getVersion(char *str, int len) { snprintf(str, len, "11.0"); }

EXPORT void beginGroup(const wchar *name)
{
    if (awaitRoot && out) {
        snprintf(lastModel, sizeof lastModel, "%s", u8(name));
        awaitRoot = 0;
    }
    line("beginGroup \"%s\"", u8(name));
}
EXPORT void endGroup(void) { line("endGroup"); }
EXPORT void setFlags(int flags) { line("setFlags 0x%x", flags); }
EXPORT void setFolder(const wchar *folder) { line("setFolder \"%s\"", u8(folder)); }
EXPORT void transform(double *m) { doubles("transform", -1, m, 16); }

EXPORT void beginTriangleObject(const wchar *name) { line("beginTriangleObject \"%s\"", u8(name)); }
EXPORT void addVertex(float x, float y, float z) { line("addVertex %g %g %g", x, y, z); }
EXPORT void addNormal(float x, float y, float z) { line("addNormal %g %g %g", x, y, z); }
EXPORT void addUV(float u, float v) { line("addUV %g %g", u, v); }
EXPORT void addTriangle(int i0, int i1, int i2) { line("addTriangle %d %d %d", i0, i1, i2); }
EXPORT void endTriangleObject(int *instanceId, int define)
{
    *instanceId = ++nextId;
    line("endTriangleObject id=%d define=%d", *instanceId, define);
}

EXPORT void beginNURBSObject(const wchar *name) { line("beginNURBSObject \"%s\"", u8(name)); }
EXPORT void setKnotDomain(double umin, double umax, double vmin, double vmax) { line("setKnotDomain %.9g %.9g %.9g %.9g", umin, umax, vmin, vmax); }
EXPORT void setOrderUV(int u, int v) { line("setOrderUV %d %d", u, v); }
EXPORT void addUKnot(double k) { line("addUKnot %.9g", k); }
EXPORT void addVKnot(double k) { line("addVKnot %.9g", k); }
EXPORT void addControlPoint(double x, double y, double z, double w) { line("addControlPoint %.9g %.9g %.9g %.9g", x, y, z, w); }
EXPORT void beginTrim(void) { line("beginTrim"); }
EXPORT void endTrim(void) { line("endTrim"); }
EXPORT void addTrimCurve(int nedges, int isInside) { line("addTrimCurve %d %d", nedges, isInside); }
EXPORT void setTrimDomain(double min, double max) { line("setTrimDomain %.9g %.9g", min, max); }
EXPORT void setTrimOrder(int n) { line("setTrimOrder %d", n); }
EXPORT void addTrimNumKnots(int n) { line("addTrimNumKnots %d", n); }
EXPORT void addTrimKnot(double k) { line("addTrimKnot %.9g", k); }
EXPORT void addTrimControlPoint(double u, double v, double w) { line("addTrimControlPoint %.9g %.9g %.9g", u, v, w); }
EXPORT void endNURBSObject(int *instanceId, int define)
{
    *instanceId = ++nextId;
    line("endNURBSObject id=%d define=%d", *instanceId, define);
}

EXPORT void beginInstanceObject(const wchar *name) { line("beginInstanceObject \"%s\"", u8(name)); }
EXPORT void setInstanceId(int id) { line("setInstanceId %d", id); }
EXPORT void endInstanceObject(void) { line("endInstanceObject"); }

EXPORT void beginAnimation(const wchar *name, float startTime, float duration, int interpolate) { line("beginAnimation \"%s\" %g %g interpolate=%d", u8(name), startTime, duration, interpolate); }
EXPORT void addFrame(int ms, double *m) { doubles("addFrame", ms, m, 16); }
EXPORT void endAnimation(void) { line("endAnimation"); }

EXPORT void setMaterial(int id) { line("setMaterial %d", id); }
EXPORT void setEmissive(int id, const wchar *name) { line("setEmissive %d \"%s\"", id, u8(name)); }
EXPORT void setMetal(int id, const wchar *name, float r, float g, float b) { line("setMetal %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
EXPORT void setPlastic(int id, const wchar *name, float r, float g, float b) { line("setPlastic %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
EXPORT void setGlass(int id, const wchar *name, float r, float g, float b) { line("setGlass %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
EXPORT void setDiffuse(int id, const wchar *name, float r, float g, float b) { line("setDiffuse %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
EXPORT void setGeneric(int id, const wchar *name, const wchar *texturePath, int blend, const wchar *bumpPath, float r, float g, float b)
{
    line("setGeneric %d \"%s\" texture=\"%s\" blend=%d bump=\"%s\" %g %g %g", id, u8(name), u8(texturePath), blend, u8(bumpPath), r, g, b);
}

EXPORT void beginCamera(const wchar *name) { line("beginCamera \"%s\"", u8(name)); }
EXPORT void setCamera(float eyeX, float eyeY, float eyeZ, float dirX, float dirY, float dirZ, float upX, float upY, float upZ, int ortho, float fov)
{
    line("setCamera eye=%g %g %g dir=%g %g %g up=%g %g %g ortho=%d fov=%g", eyeX, eyeY, eyeZ, dirX, dirY, dirZ, upX, upY, upZ, ortho, fov);
}
EXPORT void endCamera(void) { line("endCamera"); }

EXPORT void addPointLight(const wchar *name, float intensity, float *rgb) { line("addPointLight \"%s\" %g %g %g %g", u8(name), intensity, rgb[0], rgb[1], rgb[2]); }
EXPORT void addLineLight(const wchar *name, float intensity, float length, float width) { line("addLineLight \"%s\" %g %g %g", u8(name), intensity, length, width); }
EXPORT void addIesLight(const wchar *name, const wchar *ies) { line("addIesLight \"%s\" \"%s\"", u8(name), u8(ies)); }
EXPORT void setProgress(const wchar *message, float progress) { line("setProgress \"%s\" %g", u8(message), progress); }
