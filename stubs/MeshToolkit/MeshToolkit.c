/* Stand-in for the native mesh toolkit MeshToolkit.dll behind MeshToolkit's CBridge DllImports, written from
   the C# callers (CBridge.cs, Operations.cs, 009 Material.BlankGeneration.cs). MeshToolkit/MeshToolkit.csproj builds it with gcc
   into libMeshToolkit.dll.so, a name .NET probes for DllImport("MeshToolkit.dll") on Linux.
   Real: data containers (typed items by key, reference counts), geometry containers (meshes, polylines), STL read
   (ASCII and binary; equal vertices welded) and write (binary), polyline files (one point "x;y;z" per line, an empty
   line between polylines; "," is read too), MTK_Process DIVIDE_BY_PLANE (exact cut; TOLERANCE unused, CLOSEATCUT
   answers ERRORMSG), TRANSLATEMESH and ROTATEMESH.
   Plain: APPLYBOOLEAN does no Boolean; it answers the first input mesh unchanged and says so in the REPORT item.
   Every other operation answers ERRORMSG "operation <n> not available in this stand-in". */
#include <errno.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* numbers of CBridge.MTK_DataItem / MTK_Operation */
enum { DI_CENTERPOINT = 1, DI_AXISDIR = 2, DI_PLANENORMAL = 7, DI_PLANEHEIGHT = 8, DI_CLOSEATCUT = 15,
       DI_RETURNBOTHPARTS = 29, DI_ANGLE = 31, DI_TRANSLATIONVECTOR = 32, DI_SURFACEMESHES = 1000, DI_REPORT = 5000,
       DI_ERRORMSG = 10000 };
enum { OP_DIVIDE_BY_PLANE = 6, OP_APPLYBOOLEAN = 11, OP_ROTATEMESH = 19, OP_TRANSLATEMESH = 20 };

typedef struct { uint64_t np, nt; double *p; uint64_t *t; } Mesh;
typedef struct { uint64_t n; double *p; } Poly;
typedef struct { int ref; uint64_t nm, npl; Mesh *m; Poly *pl; } MTKGeom;
typedef struct { int key; int64_t i; double d; double *v; uint64_t n; char *s; MTKGeom *g; void *cb, *state; } Item;
typedef struct { int ref, n; Item *it; } MTKData;
typedef struct { uint64_t n, cap; double *v; } Soup; /* growing list of points, 3 doubles each */

void MTK_GeometryIncreaseRef(MTKGeom *g) { if (g) __atomic_add_fetch(&g->ref, 1, __ATOMIC_SEQ_CST); }
void MTK_GeometryDecreaseRef(MTKGeom *g)
{
    if (!g || __atomic_sub_fetch(&g->ref, 1, __ATOMIC_SEQ_CST)) return;
    for (uint64_t k = 0; k < g->nm; k++) { free(g->m[k].p); free(g->m[k].t); }
    for (uint64_t k = 0; k < g->npl; k++) free(g->pl[k].p);
    free(g->m); free(g->pl); free(g);
}
MTKGeom *MTK_CreateGeometryHandle(void) { MTKGeom *g = calloc(1, sizeof *g); g->ref = 1; return g; }

/* ---- data containers ---- */
static void clear(Item *x) { free(x->v); free(x->s); MTK_GeometryDecreaseRef(x->g); }
static Item *slot(MTKData *d, int key, int create)
{
    Item *x = NULL;
    for (int k = 0; k < d->n && !x; k++) if (d->it[k].key == key) x = &d->it[k];
    if (!create) return x;
    if (x) clear(x);
    else { d->it = realloc(d->it, ++d->n * sizeof(Item)); x = &d->it[d->n - 1]; }
    memset(x, 0, sizeof *x); x->key = key;
    return x;
}
MTKData *MTK_CreateDataHandle(void) { MTKData *d = calloc(1, sizeof *d); d->ref = 1; return d; }
void MTKData_IncreaseRef(MTKData *d) { if (d) __atomic_add_fetch(&d->ref, 1, __ATOMIC_SEQ_CST); }
void MTKData_DecreaseRef(MTKData *d)
{
    if (!d || __atomic_sub_fetch(&d->ref, 1, __ATOMIC_SEQ_CST)) return;
    for (int k = 0; k < d->n; k++) clear(&d->it[k]);
    free(d->it); free(d);
}
int MTKData_HasKey(MTKData *d, int key) { return slot(d, key, 0) != NULL; }
void MTKData_Set_Int(MTKData *d, int key, int64_t v) { slot(d, key, 1)->i = v; }
void MTKData_Get_Int(MTKData *d, int key, int64_t *v) { Item *x = slot(d, key, 0); *v = x ? x->i : 0; }
void MTKData_Set_Bool(MTKData *d, int key, int v) { slot(d, key, 1)->i = v != 0; }
void MTKData_Get_Bool(MTKData *d, int key, int *v) { Item *x = slot(d, key, 0); *v = x ? (int)x->i : 0; }
void MTKData_Set_Double(MTKData *d, int key, double v) { slot(d, key, 1)->d = v; }
void MTKData_Get_Double(MTKData *d, int key, double *v) { Item *x = slot(d, key, 0); *v = x ? x->d : 0; }
void MTKData_Set_DVec(MTKData *d, int key, const double *v, uint64_t n)
{
    Item *x = slot(d, key, 1);
    x->v = malloc(n * sizeof(double) + 1); x->n = n;
    if (n) memcpy(x->v, v, n * sizeof(double));
}
void MTKData_Get_DVec(MTKData *d, int key, const double **v, uint64_t *n)
{
    static const double none = 0; /* never NULL: the caller copies from it */
    Item *x = slot(d, key, 0);
    *v = x ? x->v : &none; *n = x ? x->n : 0;
}
void MTKData_Set_String(MTKData *d, int key, const char *v) { slot(d, key, 1)->s = strdup(v); }
void MTKData_Get_String(MTKData *d, int key, const char **v) { Item *x = slot(d, key, 0); *v = x ? x->s : NULL; }
void MTKData_Set_Geometry(MTKData *d, int key, MTKGeom *g) { MTK_GeometryIncreaseRef(g); slot(d, key, 1)->g = g; }
void MTKData_Get_Geometry(MTKData *d, int key, MTKGeom **g) { Item *x = slot(d, key, 0); *g = x ? x->g : NULL; }
void MTKData_Set_UpdateHandler(MTKData *d, int key, int (*cb)(double, void *), void *state)
{
    Item *x = slot(d, key, 1); x->cb = (void *)cb; x->state = state;
}
static MTKData *status(const char *err)
{
    MTKData *d = MTK_CreateDataHandle();
    if (err) MTKData_Set_String(d, DI_ERRORMSG, err);
    return d;
}

/* ---- geometry containers ---- */
static Mesh *add_mesh(MTKGeom *g, uint64_t np, const double *p, uint64_t nt, const uint64_t *t)
{
    g->m = realloc(g->m, (g->nm + 1) * sizeof(Mesh));
    Mesh *m = &g->m[g->nm++];
    m->np = np; m->nt = nt; m->p = malloc(np * 24 + 1); m->t = malloc(nt * 24 + 1);
    if (np && p) memcpy(m->p, p, np * 24);
    if (nt && t) memcpy(m->t, t, nt * 24);
    return m;
}
static Mesh *mesh_at(MTKGeom *g, uint64_t i) { return g && i < g->nm ? &g->m[i] : NULL; }
void MTK_CreateMeshFromMemory(uint64_t np, const double *p, uint64_t nt, const uint64_t *t, MTKGeom *g) { add_mesh(g, np, p, nt, t); }
uint64_t MTK_GetMeshCount(MTKGeom *g) { return g ? g->nm : 0; }
uint64_t MTK_GetMeshPointCount(MTKGeom *g, uint64_t i) { Mesh *m = mesh_at(g, i); return m ? m->np : 0; }
uint64_t MTK_GetMeshTriangleCount(MTKGeom *g, uint64_t i) { Mesh *m = mesh_at(g, i); return m ? m->nt : 0; }
void MTK_GetMeshData(MTKGeom *g, uint64_t i, double *p, uint64_t *t)
{
    Mesh *m = mesh_at(g, i);
    if (m && m->np) memcpy(p, m->p, m->np * 24);
    if (m && m->nt) memcpy(t, m->t, m->nt * 24);
}
void MTK_CreatePolylineFromMemory(uint64_t n, const double *p, MTKGeom *g)
{
    g->pl = realloc(g->pl, (g->npl + 1) * sizeof(Poly));
    Poly *l = &g->pl[g->npl++];
    l->n = n; l->p = malloc(n * 24 + 1);
    if (n) memcpy(l->p, p, n * 24);
}
uint64_t MTK_GetPolylineCount(MTKGeom *g) { return g ? g->npl : 0; }
uint64_t MTK_GetPolylinePointCount(MTKGeom *g, uint64_t i) { return g && i < g->npl ? g->pl[i].n : 0; }
void MTK_GetPolylineData(MTKGeom *g, uint64_t i, double *p) { if (g && i < g->npl && g->pl[i].n) memcpy(p, g->pl[i].p, g->pl[i].n * 24); }

/* appends a mesh made of nt triangles given as 9 coordinates each; bit-equal points become one vertex */
static void weld(MTKGeom *g, uint64_t nt, const double *v)
{
    uint64_t cap = 1;
    while (cap < 6 * nt + 1) cap <<= 1;
    int64_t *h = malloc(cap * sizeof(int64_t));
    memset(h, -1, cap * sizeof(int64_t));
    Mesh *m = add_mesh(g, 3 * nt, NULL, nt, NULL);
    m->np = 0;
    for (uint64_t k = 0; k < 3 * nt; k++) {
        double x[3] = { v[3 * k] + 0.0, v[3 * k + 1] + 0.0, v[3 * k + 2] + 0.0 }; /* -0 -> +0 */
        uint64_t hv = 1469598103934665603ull, s;
        for (int j = 0; j < 24; j++) hv = (hv ^ ((unsigned char *)x)[j]) * 1099511628211ull;
        for (s = hv & (cap - 1); h[s] >= 0 && memcmp(m->p + 3 * h[s], x, 24); s = (s + 1) & (cap - 1)) {}
        if (h[s] < 0) { h[s] = (int64_t)m->np; memcpy(m->p + 3 * m->np++, x, 24); }
        m->t[k] = (uint64_t)h[s];
    }
    free(h);
}
static void push(Soup *s, const double *x)
{
    if (s->n + 3 > s->cap) s->v = realloc(s->v, (s->cap = 2 * s->cap + 48) * sizeof(double));
    memcpy(s->v + s->n, x, 24); s->n += 3;
}

/* ---- files ---- */
MTKData *MTK_WriteMeshFile(int type, const char *file, MTKGeom *g, uint64_t i)
{
    Mesh *m = mesh_at(g, i);
    if (!m) return status("mesh index out of range");
    FILE *f = fopen(file, "wb");
    if (!f) return status(strerror(errno));
    char head[80] = "binary STL written by the MeshToolkit stand-in";
    uint32_t n = (uint32_t)m->nt;
    uint16_t attr = 0;
    fwrite(head, 80, 1, f); fwrite(&n, 4, 1, f);
    for (uint64_t k = 0; k < m->nt; k++) {
        const double *a = m->p + 3 * m->t[3 * k], *b = m->p + 3 * m->t[3 * k + 1], *c = m->p + 3 * m->t[3 * k + 2];
        double u[3] = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, w[3] = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
        double nn[3] = { u[1] * w[2] - u[2] * w[1], u[2] * w[0] - u[0] * w[2], u[0] * w[1] - u[1] * w[0] };
        double len = sqrt(nn[0] * nn[0] + nn[1] * nn[1] + nn[2] * nn[2]);
        float rec[12];
        for (int j = 0; j < 3; j++) {
            rec[j] = (float)(len > 0 ? nn[j] / len : 0);
            rec[3 + j] = (float)a[j]; rec[6 + j] = (float)b[j]; rec[9 + j] = (float)c[j];
        }
        fwrite(rec, 48, 1, f); fwrite(&attr, 2, 1, f);
    }
    return status(fclose(f) ? strerror(errno) : NULL);
}
MTKData *MTK_ReadMeshFile(int type, const char *file, MTKGeom *g)
{
    FILE *f = fopen(file, "rb");
    if (!f) return status(strerror(errno));
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *buf = malloc(size + 1), *s = buf;
    size = (long)fread(buf, 1, size, f);
    buf[size] = 0; fclose(f);
    uint32_t n = 0;
    Soup v = { 0 };
    if (size >= 84) memcpy(&n, buf + 80, 4);
    if (size >= 84 && 84 + 50ull * n == (uint64_t)size) { /* binary: 80 byte header, count, 50 bytes a triangle */
        for (uint64_t k = 0; k < 3ull * n; k++) {
            float x[3];
            memcpy(x, buf + 84 + 50 * (k / 3) + 12 + 12 * (k % 3), 12);
            push(&v, (double[]){ x[0], x[1], x[2] });
        }
    } else {
        while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++;
        if (strncmp(s, "solid", 5)) { free(buf); return status("not an STL file"); }
        while ((s = strstr(s, "vertex"))) {
            double x[3];
            s += 6;
            for (int j = 0; j < 3; j++) x[j] = strtod(s, &s);
            push(&v, x);
        }
    }
    weld(g, v.n / 9, v.v);
    free(v.v); free(buf);
    return status(NULL);
}
MTKData *MTK_WritePolylineFile(int type, const char *file, MTKGeom *g, uint64_t i)
{
    if (!g || i >= g->npl) return status("polyline index out of range");
    FILE *f = fopen(file, "w");
    if (!f) return status(strerror(errno));
    for (uint64_t k = 0; k < g->pl[i].n; k++) {
        const double *x = g->pl[i].p + 3 * k;
        fprintf(f, "%.17g;%.17g;%.17g\n", x[0], x[1], x[2]);
    }
    return status(fclose(f) ? strerror(errno) : NULL);
}
MTKData *MTK_ReadPolylineFile(int type, const char *file, MTKGeom *g)
{
    FILE *f = fopen(file, "r");
    if (!f) return status(strerror(errno));
    char line[512], *r;
    double x[3];
    Soup s = { 0 };
    do { /* a line that is no point ends the current polyline */
        r = fgets(line, sizeof line, f);
        if (r && sscanf(line, "%lf%*[;,]%lf%*[;,]%lf", &x[0], &x[1], &x[2]) == 3) push(&s, x);
        else if (s.n) { MTK_CreatePolylineFromMemory(s.n / 3, s.v, g); s.n = 0; }
    } while (r);
    free(s.v); fclose(f);
    return status(NULL);
}

/* ---- operations ---- */
/* point where edge a-b meets the plane; the end points are taken in a fixed order so that both triangles sharing the
   edge get the same bits and the cut edge stays welded */
static void cut(const double *a, double da, const double *b, double db, double *out)
{
    if (memcmp(a, b, 24) > 0) { const double *p = a; a = b; b = p; double q = da; da = db; db = q; }
    double t = da / (da - db);
    for (int j = 0; j < 3; j++) out[j] = a[j] + (b[j] - a[j]) * t;
}
/* the part of triangle P with s*d >= 0, fanned into triangles (winding kept) */
static void clip(const double *P[3], const double d[3], double s, Soup *out)
{
    double q[4][3];
    int n = 0;
    for (int i = 0; i < 3; i++) {
        int j = (i + 1) % 3;
        if (s * d[i] >= 0) memcpy(q[n++], P[i], 24);
        if ((d[i] < 0 && d[j] > 0) || (d[i] > 0 && d[j] < 0)) cut(P[i], d[i], P[j], d[j], q[n++]);
    }
    for (int k = 1; k + 1 < n; k++) { push(out, q[0]); push(out, q[k]); push(out, q[k + 1]); }
}
static double area(const Soup *s)
{
    double sum = 0;
    for (uint64_t k = 0; k + 9 <= s->n; k += 9) {
        const double *a = s->v + k, *b = a + 3, *c = a + 6;
        double u[3] = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, w[3] = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
        double x = u[1] * w[2] - u[2] * w[1], y = u[2] * w[0] - u[0] * w[2], z = u[0] * w[1] - u[1] * w[0];
        sum += sqrt(x * x + y * y + z * z) / 2;
    }
    return sum;
}
/* split at n.x = h: with RETURNBOTHPARTS mesh 0 is the side n.x >= h, mesh 1 the side below; else the larger part */
static const char *divide(MTKGeom *src, MTKData *o, MTKGeom *dst)
{
    const double *nrm;
    uint64_t nn;
    double h;
    int both, close;
    MTKData_Get_DVec(o, DI_PLANENORMAL, &nrm, &nn);
    MTKData_Get_Double(o, DI_PLANEHEIGHT, &h);
    MTKData_Get_Bool(o, DI_RETURNBOTHPARTS, &both);
    MTKData_Get_Bool(o, DI_CLOSEATCUT, &close);
    if (nn < 3) return "PLANENORMAL missing";
    if (close) return "CLOSEATCUT not available in this stand-in";
    Soup up = { 0 }, dn = { 0 };
    for (uint64_t i = 0; i < src->nm; i++)
        for (uint64_t k = 0; k < src->m[i].nt; k++) {
            const double *P[3];
            double d[3];
            for (int j = 0; j < 3; j++) {
                P[j] = src->m[i].p + 3 * src->m[i].t[3 * k + j];
                d[j] = nrm[0] * P[j][0] + nrm[1] * P[j][1] + nrm[2] * P[j][2] - h;
            }
            if (!d[0] && !d[1] && !d[2]) { for (int j = 0; j < 3; j++) push(&dn, P[j]); continue; }
            clip(P, d, 1, &up); clip(P, d, -1, &dn);
        }
    if (both) { weld(dst, up.n / 9, up.v); weld(dst, dn.n / 9, dn.v); }
    else if (area(&up) >= area(&dn)) weld(dst, up.n / 9, up.v);
    else weld(dst, dn.n / 9, dn.v);
    free(up.v); free(dn.v);
    return NULL;
}
static const char *move(MTKGeom *src, MTKData *o, MTKGeom *dst, int rotate)
{
    const double *c, *ax, *t;
    uint64_t nc, na, ntr;
    double deg;
    MTKData_Get_DVec(o, DI_CENTERPOINT, &c, &nc);
    MTKData_Get_DVec(o, DI_AXISDIR, &ax, &na);
    MTKData_Get_DVec(o, DI_TRANSLATIONVECTOR, &t, &ntr);
    MTKData_Get_Double(o, DI_ANGLE, &deg);
    if (rotate ? nc < 3 || na < 3 : ntr < 3) return rotate ? "CENTERPOINT or AXISDIR missing" : "TRANSLATIONVECTOR missing";
    double len = rotate ? sqrt(ax[0] * ax[0] + ax[1] * ax[1] + ax[2] * ax[2]) : 1, cs = cos(deg * M_PI / 180), sn = sin(deg * M_PI / 180);
    for (uint64_t i = 0; i < src->nm; i++) {
        Mesh *m = add_mesh(dst, src->m[i].np, src->m[i].p, src->m[i].nt, src->m[i].t);
        for (double *p = m->p; p < m->p + 3 * m->np; p += 3) {
            if (!rotate) { for (int j = 0; j < 3; j++) p[j] += t[j]; continue; }
            /* Rodrigues: v cos + (k x v) sin + k (k.v)(1 - cos) around the axis through c */
            double k[3] = { ax[0] / len, ax[1] / len, ax[2] / len }, v[3] = { p[0] - c[0], p[1] - c[1], p[2] - c[2] };
            double kv = k[0] * v[0] + k[1] * v[1] + k[2] * v[2];
            double x[3] = { k[1] * v[2] - k[2] * v[1], k[2] * v[0] - k[0] * v[2], k[0] * v[1] - k[1] * v[0] };
            for (int j = 0; j < 3; j++) p[j] = c[j] + v[j] * cs + x[j] * sn + k[j] * kv * (1 - cs);
        }
    }
    return NULL;
}
/* reads in[SURFACEMESHES], puts the result meshes into out[SURFACEMESHES]; returns a new report container */
MTKData *MTK_Process(MTKData *in, int op, MTKData *o, MTKData *out)
{
    MTKGeom *src;
    char msg[80];
    const char *err = NULL;
    MTKData_Get_Geometry(in, DI_SURFACEMESHES, &src);
    if (op != OP_DIVIDE_BY_PLANE && op != OP_APPLYBOOLEAN && op != OP_ROTATEMESH && op != OP_TRANSLATEMESH) {
        snprintf(msg, sizeof msg, "operation %d not available in this stand-in", op);
        return status(msg);
    }
    if (!src) return status("no input meshes");
    MTKData *rep = status(NULL);
    MTKGeom *dst = MTK_CreateGeometryHandle();
    if (op == OP_DIVIDE_BY_PLANE) err = divide(src, o, dst);
    else if (op == OP_APPLYBOOLEAN) {
        if (src->nm) add_mesh(dst, src->m[0].np, src->m[0].p, src->m[0].nt, src->m[0].t);
        MTKData_Set_String(rep, DI_REPORT, "APPLYBOOLEAN is not available in this stand-in: the first input mesh is returned unchanged");
    } else err = move(src, o, dst, op == OP_ROTATEMESH);
    if (err) MTKData_Set_String(rep, DI_ERRORMSG, err);
    else MTKData_Set_Geometry(out, DI_SURFACEMESHES, dst);
    MTK_GeometryDecreaseRef(dst);
    return rep;
}
