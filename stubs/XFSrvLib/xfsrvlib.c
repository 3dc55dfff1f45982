/*
 * STAND-IN for XFSrvLib.dll, the XF engine loaded into the process (Galvavio.XF's and XF.NET's
 * XFSrvLibImports), which does not exist here. Written from those callers: every entry point they
 * call, nothing more. It is not the real engine: it follows the same plain rendering rules as the
 * COM engine stand-in (stubs/XFComLib, README "Engine stand-ins"), so that a job gives the same
 * result in and out of process. XML is parsed with libxml2. Strings arrive as BSTRs or UTF-16
 * pointers, streams as COM IStream pointers, as Mono marshals them.
 */
#define _GNU_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <libxml/parser.h>
#include <libxml/xpath.h>
#include "../spool.h"

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)

/* ---- COM streams --------------------------------------------------------------------------- */

typedef struct IStream IStream;
typedef struct {
    HRESULT (*QueryInterface)(IStream *, const uint8_t *iid, void **out);
    uint32_t (*AddRef)(IStream *);
    uint32_t (*Release)(IStream *);
    HRESULT (*Read)(IStream *, void *data, uint32_t size, uint32_t *read);
    HRESULT (*Write)(IStream *, const void *data, uint32_t size, uint32_t *written);
    HRESULT (*Seek)(IStream *, int64_t move, uint32_t origin, uint64_t *position);
    HRESULT (*SetSize)(IStream *, uint64_t);
    HRESULT (*CopyTo)(IStream *, IStream *, uint64_t, uint64_t *, uint64_t *);
    HRESULT (*Commit)(IStream *, uint32_t);
    HRESULT (*Revert)(IStream *);
    HRESULT (*LockRegion)(IStream *, uint64_t, uint64_t, uint32_t);
    HRESULT (*UnlockRegion)(IStream *, uint64_t, uint64_t, uint32_t);
    HRESULT (*Stat)(IStream *, void *statstg, uint32_t flags);
    HRESULT (*Clone)(IStream *, IStream **);
} IStreamVtbl;
struct IStream { const IStreamVtbl *vtbl; };

static const uint8_t IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t IID_IStream[16] = { 0x0C, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

/* A byte buffer that grows. */
typedef struct {
    char *data;
    size_t len;
} buffer;

static void append(buffer *b, const void *data, size_t len)
{
    b->data = realloc(b->data, b->len + len + 1);
    memcpy(b->data + b->len, data, len);
    b->len += len;
    b->data[b->len] = 0;
}

/* The caller's stream, whichever interface it was handed as. */
static IStream *as_stream(IStream *unknown)
{
    IStream *stream = NULL;
    if (unknown)
        unknown->vtbl->QueryInterface(unknown, IID_IStream, (void **)&stream);
    return stream;
}

/* Reads a stream from its start. */
static int read_stream(IStream *unknown, buffer *out)
{
    char chunk[65536];
    uint32_t read;
    IStream *stream = as_stream(unknown);
    if (!stream)
        return 0;
    stream->vtbl->Seek(stream, 0, 0, NULL);
    while (stream->vtbl->Read(stream, chunk, sizeof chunk, &read) == S_OK && read > 0)
        append(out, chunk, read);
    stream->vtbl->Release(stream);
    return 1;
}

static int write_stream(IStream *unknown, const buffer *data)
{
    IStream *stream = as_stream(unknown);
    if (!stream)
        return 0;
    HRESULT hr = stream->vtbl->Write(stream, data->data, (uint32_t)data->len, NULL);
    stream->vtbl->Release(stream);
    return hr == S_OK;
}

/* A rendered image handed out as a COM stream over its bytes. */
typedef struct {
    IStream base;
    int refs;
    buffer bytes;
    size_t position;
} memory_stream;

static HRESULT ms_query(IStream *s, const uint8_t *iid, void **out)
{
    if (memcmp(iid, IID_IUnknown, 16) && memcmp(iid, IID_IStream, 16)) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    ((memory_stream *)s)->refs++;
    *out = s;
    return S_OK;
}

static uint32_t ms_addref(IStream *s) { return ++((memory_stream *)s)->refs; }

static uint32_t ms_release(IStream *s)
{
    memory_stream *m = (memory_stream *)s;
    if (--m->refs)
        return m->refs;
    free(m->bytes.data);
    free(m);
    return 0;
}

static HRESULT ms_read(IStream *s, void *data, uint32_t size, uint32_t *read)
{
    memory_stream *m = (memory_stream *)s;
    size_t n = m->bytes.len - m->position < size ? m->bytes.len - m->position : size;
    memcpy(data, m->bytes.data + m->position, n);
    m->position += n;
    if (read)
        *read = (uint32_t)n;
    return S_OK;
}

static HRESULT ms_seek(IStream *s, int64_t move, uint32_t origin, uint64_t *position)
{
    memory_stream *m = (memory_stream *)s;
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)m->position : (int64_t)m->bytes.len;
    if (base + move < 0)
        return E_FAIL;
    m->position = (size_t)(base + move);
    if (position)
        *position = m->position;
    return S_OK;
}

/* STATSTG: a name pointer and a type come before the size. */
static HRESULT ms_stat(IStream *s, void *statstg, uint32_t flags)
{
    struct { void *name; uint32_t type; uint64_t size; } *stat = statstg;
    memset(stat, 0, sizeof *stat);
    stat->type = 2; /* STGTY_STREAM */
    stat->size = ((memory_stream *)s)->bytes.len;
    return S_OK;
}

static HRESULT ms_notimpl() { return E_NOTIMPL; }

static const IStreamVtbl memory_stream_vtbl = {
    ms_query, ms_addref, ms_release, ms_read, (void *)ms_notimpl, ms_seek, (void *)ms_notimpl,
    (void *)ms_notimpl, (void *)ms_notimpl, (void *)ms_notimpl, (void *)ms_notimpl,
    (void *)ms_notimpl, ms_stat, (void *)ms_notimpl,
};

/* ---- strings, the log and errors ------------------------------------------------------------ */

/* UTF-16 (a BSTR or a plain wide string) to a new UTF-8 string; NULL stays NULL. */
static char *utf8(const uint16_t *text)
{
    if (!text)
        return NULL;
    size_t len = 0;
    while (text[len])
        len++;
    size_t in_left = len * 2, out_left = len * 3 + 1;
    char *out = calloc(1, out_left), *dst = out, *src = (char *)text;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &src, &in_left, &dst, &out_left);
    iconv_close(cd);
    return out;
}

/* A new BSTR: the UTF-16 text after its byte length, allocated so that Mono can free it. */
static uint16_t *bstr(const char *text)
{
    size_t in_left = strlen(text ? text : ""), out_left = in_left * 2;
    char *block = calloc(1, 4 + out_left + 2), *dst = block + 4, *src = (char *)(text ? text : "");
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &src, &in_left, &dst, &out_left);
    iconv_close(cd);
    *(int32_t *)block = (int32_t)(dst - block - 4);
    return (uint16_t *)(block + 4);
}

static __thread char *last_error;

static HRESULT fail(const char *message)
{
    free(last_error);
    last_error = strdup(message);
    return E_FAIL;
}

HRESULT getLastErr(uint16_t **message)
{
    *message = bstr(last_error);
    return S_OK;
}

typedef struct {
    buffer events;
} engine_log;

static void log_event(engine_log *log, const char *severity, const char *message)
{
    char *text;
    xmlChar *escaped = xmlEncodeSpecialChars(NULL, (const xmlChar *)message);
    int len = asprintf(&text, "<event severity=\"%s\" message=\"%s\"/>", severity, escaped);
    append(&log->events, text, (size_t)len);
    free(text);
    xmlFree(escaped);
}

/* Logs an error event with the message, and makes it the last error. */
static HRESULT log_fail(engine_log *log, const char *message)
{
    log_event(log, "Error", message);
    return fail(message);
}

static HRESULT get_log_xml(engine_log *log, uint16_t **val)
{
    char *text;
    asprintf(&text, "<log xmlns=\"http://www.galvavio.com/xlog\">%s</log>", log->events.data ? log->events.data : "");
    *val = bstr(text);
    free(text);
    return S_OK;
}

/* Logs and fails with a load's error message, which it frees. */
static HRESULT log_load_failure(engine_log *log, char *error)
{
    HRESULT hr = log_fail(log, error);
    free(error);
    return hr;
}

/* ---- documents and rendering ---------------------------------------------------------------- */

typedef struct {
    char **pages;
    int page_count;
    double width, height;
    char **images;
    int image_count;
    char *folder;
} document;

static void free_document(document *doc)
{
    if (!doc)
        return;
    for (int i = 0; i < doc->page_count; i++)
        free(doc->pages[i]);
    for (int i = 0; i < doc->image_count; i++)
        free(doc->images[i]);
    free(doc->pages);
    free(doc->images);
    free(doc->folder);
    free(doc);
}

static char *normalize(const xmlChar *text)
{
    char *out = malloc(strlen((const char *)text) + 1), *o = out;
    for (const char *c = (const char *)text; *c; c++)
        if (!strchr(" \t\r\n", *c))
            *o++ = *c;
        else if (o > out && o[-1] != ' ')
            *o++ = ' ';
    if (o > out && o[-1] == ' ')
        o--;
    *o = 0;
    return out;
}

static xmlXPathObjectPtr find(xmlDocPtr xml, const char *path)
{
    xmlXPathContextPtr context = xmlXPathNewContext(xml);
    xmlXPathObjectPtr found = xmlXPathEvalExpression((const xmlChar *)path, context);
    xmlXPathFreeContext(context);
    return found;
}

/* A length in points from "8.5in", "21cm", "210mm" or "612pt". */
static double length(xmlNodePtr node, const char *name, double fallback)
{
    xmlChar *value = xmlGetProp(node, (const xmlChar *)name);
    const char *units[] = { "pt", "in", "cm", "mm" };
    const double points[] = { 1, 72, 72 / 2.54, 72 / 25.4 };
    char *end;
    double result = fallback, number = value ? strtod((const char *)value, &end) : 0;
    for (int i = 0; value && i < 4; i++)
        if (strcmp(end, units[i]) == 0)
            result = number * points[i];
    xmlFree(value);
    return result;
}

static void xml_error(void *context, const char *format, ...) { }

/*
 * Parses XML text in the given encoding (NULL: as the text says, with UTF-16 told by its first
 * character as well as by a byte order mark) or, with text NULL, the file at url; NULL with the
 * parser's message on failure.
 */
static document *load(const buffer *text, const char *encoding, const char *url, char **error)
{
    xmlSetGenericErrorFunc(NULL, xml_error);
    if (text && !encoding && text->len > 1 && text->data[0] && !text->data[1])
        encoding = "UTF-16LE";
    xmlDocPtr xml = url ? xmlReadFile(url, NULL, XML_PARSE_NONET)
                        : xmlReadMemory(text->data, (int)text->len, NULL, encoding, XML_PARSE_NONET);
    if (!xml) {
        const xmlError *e = xmlGetLastError();
        *error = strdup(e && e->message ? e->message : "The document is not well-formed XML.");
        (*error)[strcspn(*error, "\n")] = 0;
        return NULL;
    }
    document *doc = calloc(1, sizeof *doc);
    doc->width = 612;
    doc->height = 792;
    if (url) {
        char *path = realpath(url, NULL), *slash = path ? strrchr(path, '/') : NULL;
        if (slash)
            *slash = 0;
        doc->folder = path;
    }
    xmlXPathObjectPtr sequences = find(xml, "//*[local-name()='page-sequence']");
    int count = sequences->nodesetval ? sequences->nodesetval->nodeNr : 0;
    doc->page_count = count ? count : 1;
    doc->pages = calloc(doc->page_count, sizeof *doc->pages);
    for (int i = 0; i < doc->page_count; i++) {
        xmlChar *content = xmlNodeGetContent(count ? sequences->nodesetval->nodeTab[i] : xmlDocGetRootElement(xml));
        doc->pages[i] = normalize(content);
        xmlFree(content);
    }
    xmlXPathFreeObject(sequences);

    xmlXPathObjectPtr masters = find(xml, "//*[local-name()='simple-page-master']");
    if (masters->nodesetval && masters->nodesetval->nodeNr) {
        doc->width = length(masters->nodesetval->nodeTab[0], "page-width", doc->width);
        doc->height = length(masters->nodesetval->nodeTab[0], "page-height", doc->height);
    }
    xmlXPathFreeObject(masters);

    xmlXPathObjectPtr images = find(xml, "//*[local-name()='external-graphic' or local-name()='img'][@src]");
    count = images->nodesetval ? images->nodesetval->nodeNr : 0;
    doc->images = calloc(count + 1, sizeof *doc->images);
    for (int i = 0; i < count; i++) {
        xmlChar *src = xmlGetProp(images->nodesetval->nodeTab[i], (const xmlChar *)"src");
        char *s = (char *)src, *e;
        while (*s == ' ')
            s++;
        if (strncmp(s, "url(", 4) == 0)
            s += 4;
        s += strspn(s, "'\"");
        e = s + strcspn(s, "'\")");
        doc->images[doc->image_count++] = strndup(s, (size_t)(e - s));
        xmlFree(src);
    }
    xmlXPathFreeObject(images);
    xmlFreeDoc(xml);
    return doc;
}

static const char *format_name(int format)
{
    static const char *names[] = { NULL, "BITMAP", "GIF", "PNG", "JPEG", "PDF", "PDF", "HTML", "POSTSCRIPT",
        "SVG", "TIFF", "PCL", "LAYOUT", "AFP", "ZLAYOUT", "TEXT", "XSLFO", "XPS", "IOCA", "INX", "XSL" };
    return format > 0 && format <= 20 ? names[format] : "PDF";
}

static void log_rendered(engine_log *log, const document *doc)
{
    char event[64];
    snprintf(event, sizeof event, "Rendered %d page(s)", doc->page_count);
    log_event(log, "Information", event);
}

static void render(const document *doc, int format, buffer *out)
{
    char *header;
    int len = asprintf(&header, "XF %s %d page(s)\n", format_name(format), doc->page_count);
    append(out, header, (size_t)len);
    free(header);
    for (int i = 0; i < doc->page_count; i++) {
        append(out, doc->pages[i], strlen(doc->pages[i]));
        append(out, "\n", 1);
    }
}

/* The file at url as a local path: a file: URL gives its path. */
static const char *local_path(const char *url)
{
    return strncmp(url, "file://", 7) == 0 ? url + 7 : url;
}

static int write_file(const char *path, const buffer *data)
{
    FILE *f = fopen(local_path(path), "wb");
    if (!f)
        return 0;
    size_t written = fwrite(data->data, 1, data->len, f);
    return fclose(f) == 0 && written == data->len;
}

static int read_file(const char *path, buffer *out)
{
    char chunk[65536];
    size_t n;
    FILE *f = fopen(path, "rb");
    if (!f)
        return 0;
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0)
        append(out, chunk, n);
    fclose(f);
    return 1;
}

/* ---- the engine ----------------------------------------------------------------------------- */

typedef struct {
    int output_format, input_format, timeout;
    char *encoding, *base_url, *images_base_url, *images_folder, *fax_number;
    document *doc;
    engine_log log;
    char **image_names;
    buffer *image_data;
    int image_count;
} engine;

/* sendFax takes no engine: it faxes from the engine of the calling thread's last call. */
static __thread engine *current;

static int server_instance;

void *initServerInstance(void) { return &server_instance; }

void exitServerInstance(void *cookie) { }

engine *createEngine(void)
{
    engine *e = calloc(1, sizeof *e);
    e->output_format = 6;
    return e;
}

static void clear_images(engine *e)
{
    for (int i = 0; i < e->image_count; i++) {
        free(e->image_names[i]);
        free(e->image_data[i].data);
    }
    free(e->image_names);
    free(e->image_data);
    e->image_names = NULL;
    e->image_data = NULL;
    e->image_count = 0;
}

void disposeEngine(engine *e)
{
    if (current == e)
        current = NULL;
    clear_images(e);
    free_document(e->doc);
    free(e->encoding);
    free(e->base_url);
    free(e->images_base_url);
    free(e->images_folder);
    free(e->fax_number);
    free(e->log.events.data);
    free(e);
}

static HRESULT set_text(engine *e, char **field, const uint16_t *value)
{
    current = e;
    free(*field);
    *field = utf8(value);
    return S_OK;
}

HRESULT get_outputFormat(engine *e, int *val) { *val = e->output_format; return S_OK; }
HRESULT put_outputFormat(engine *e, int val) { current = e; e->output_format = val; return S_OK; }
HRESULT put_inputFormat(engine *e, int val) { current = e; e->input_format = val; return S_OK; }
HRESULT put_encoding(engine *e, const uint16_t *val) { return set_text(e, &e->encoding, val); }
HRESULT put_baseUrl(engine *e, const uint16_t *val) { return set_text(e, &e->base_url, val); }
HRESULT put_renderedImagesBaseUrl(engine *e, const uint16_t *val) { return set_text(e, &e->images_base_url, val); }
HRESULT put_renderedImagesFolder(engine *e, const uint16_t *val) { return set_text(e, &e->images_folder, val); }
HRESULT get_renderedImagesBaseUrl(engine *e, uint16_t **val) { *val = bstr(e->images_base_url); return S_OK; }
HRESULT get_renderedImagesFolder(engine *e, uint16_t **val) { *val = bstr(e->images_folder); return S_OK; }
HRESULT put_timeout(engine *e, int val) { current = e; e->timeout = val; return S_OK; }
HRESULT get_timeout(engine *e, int *val) { *val = e->timeout; return S_OK; }
HRESULT get_log(engine *e, uint16_t **val) { return get_log_xml(&e->log, val); }

/* Properties are kept by the engine only as far as it uses them: the fax recipient's number. */
HRESULT setStringProperty(engine *e, const uint16_t *name, const uint16_t *val)
{
    char *key = utf8(name);
    HRESULT hr = strcmp(key, "FaxRecipientNumber") == 0 ? set_text(e, &e->fax_number, val) : S_OK;
    free(key);
    current = e;
    return hr;
}

HRESULT setIntProperty(engine *e, const uint16_t *name, int val) { current = e; return S_OK; }
HRESULT setDoubleProperty(engine *e, const uint16_t *name, double val) { current = e; return S_OK; }
HRESULT setBoolProperty(engine *e, const uint16_t *name, int val) { current = e; return S_OK; }

static HRESULT loaded(engine *e, document *doc, char *error)
{
    current = e;
    free_document(e->doc);
    e->doc = doc;
    return doc ? S_OK : log_load_failure(&e->log, error);
}

HRESULT loadXml(engine *e, const uint16_t *xml)
{
    char *error = NULL, *text = utf8(xml);
    buffer b = { text, strlen(text) };
    document *doc = load(&b, "UTF-8", NULL, &error);
    free(text);
    return loaded(e, doc, error);
}

HRESULT loadStream(engine *e, IStream *stream)
{
    char *error = NULL;
    buffer b = { 0 };
    document *doc = read_stream(stream, &b) ? load(&b, NULL, NULL, &error) : NULL;
    if (!doc && !error)
        error = strdup("The input is not a stream.");
    free(b.data);
    return loaded(e, doc, error);
}

HRESULT loadUrl(engine *e, const uint16_t *url)
{
    char *error = NULL, *path = utf8(url);
    document *doc = load(NULL, NULL, local_path(path), &error);
    free(path);
    return loaded(e, doc, error);
}

static HRESULT check_page(engine *e, int idx)
{
    current = e;
    if (!e->doc)
        return log_fail(&e->log, "No document is loaded.");
    if (idx < 0 || idx >= e->doc->page_count)
        return fail("Page index is out of range.");
    return S_OK;
}

HRESULT get_pageCount(engine *e, int *val)
{
    HRESULT hr = check_page(e, 0);
    *val = hr == S_OK ? e->doc->page_count : 0;
    return hr;
}

HRESULT get_pageWidth(engine *e, int idx, double *val)
{
    HRESULT hr = check_page(e, idx);
    *val = hr == S_OK ? e->doc->width : 0;
    return hr;
}

HRESULT get_pageHeight(engine *e, int idx, double *val)
{
    HRESULT hr = check_page(e, idx);
    *val = hr == S_OK ? e->doc->height : 0;
    return hr;
}

/* Renders the loaded document into out; HTML output also renders its images. */
static HRESULT render_loaded(engine *e, int format, buffer *out)
{
    HRESULT hr = check_page(e, 0);
    if (hr != S_OK)
        return hr;
    render(e->doc, format, out);
    clear_images(e);
    for (int i = 0; strcmp(format_name(format), "HTML") == 0 && i < e->doc->image_count; i++) {
        char path[PATH_MAX * 2];
        const char *src = local_path(e->doc->images[i]), *base = e->base_url ? local_path(e->base_url) : e->doc->folder;
        if (src[0] == '/' || !base)
            snprintf(path, sizeof path, "%s", src);
        else
            snprintf(path, sizeof path, "%s/%s", base, src);
        buffer data = { 0 };
        const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
        if (!read_file(path, &data))
            continue;
        if (e->images_folder) {
            char copy[PATH_MAX * 2];
            snprintf(copy, sizeof copy, "%s/%s", local_path(e->images_folder), name);
            write_file(copy, &data);
            free(data.data);
            continue;
        }
        e->image_names = realloc(e->image_names, (e->image_count + 1) * sizeof *e->image_names);
        e->image_data = realloc(e->image_data, (e->image_count + 1) * sizeof *e->image_data);
        e->image_names[e->image_count] = strdup(name);
        e->image_data[e->image_count++] = data;
    }
    log_rendered(&e->log, e->doc);
    return S_OK;
}

static HRESULT export_to_file(engine *e, const char *path)
{
    buffer out = { 0 };
    HRESULT hr = render_loaded(e, e->output_format, &out);
    if (hr == S_OK && !write_file(path, &out))
        hr = log_fail(&e->log, "Can't write the output file.");
    free(out.data);
    return hr;
}

HRESULT exportToFile(engine *e, const uint16_t *filePath)
{
    char *path = utf8(filePath);
    HRESULT hr = export_to_file(e, path);
    free(path);
    return hr;
}

HRESULT exportToStream(engine *e, IStream *stream)
{
    buffer out = { 0 };
    HRESULT hr = render_loaded(e, e->output_format, &out);
    if (hr == S_OK && !write_stream(stream, &out))
        hr = log_fail(&e->log, "Can't write the output stream.");
    free(out.data);
    return hr;
}

HRESULT printTo(engine *e, const uint16_t *printer, int printMode)
{
    char folder[PATH_MAX * 2], path[PATH_MAX * 2 + 16], *name = utf8(printer);
    int error = spool_folder(name, folder, sizeof folder);
    free(name);
    if (error)
        return log_fail(&e->log, strerror(error));
    spool_next_job(folder, path, sizeof path);
    return export_to_file(e, path);
}

HRESULT sendFax(void)
{
    engine *e = current;
    char folder[PATH_MAX * 2], path[PATH_MAX * 2 + 16];
    if (!e)
        return fail("No engine to fax from.");
    if (!e->fax_number || !*e->fax_number)
        return log_fail(&e->log, "The FaxRecipientNumber property is missing.");
    int error = spool_folder("fax", folder, sizeof folder);
    if (error)
        return log_fail(&e->log, strerror(error));
    snprintf(path, sizeof path, "%s/%s.fax", folder, e->fax_number);
    return export_to_file(e, path);
}

HRESULT getRenderedImagesCount(engine *e, int *count) { *count = e->image_count; return S_OK; }

HRESULT getRenderedImageName(engine *e, int idx, uint16_t **name)
{
    if (idx < 0 || idx >= e->image_count)
        return fail("Image index is out of range.");
    *name = bstr(e->image_names[idx]);
    return S_OK;
}

HRESULT getRenderedImageStream(engine *e, int idx, IStream **stream)
{
    if (idx < 0 || idx >= e->image_count)
        return fail("Image index is out of range.");
    memory_stream *m = calloc(1, sizeof *m);
    m->base.vtbl = &memory_stream_vtbl;
    m->refs = 1;
    append(&m->bytes, e->image_data[idx].data, e->image_data[idx].len);
    *stream = &m->base;
    return S_OK;
}

/* ---- drawing a page through the caller's callbacks (Galvavio.XF's GraphicsAdapter) ---------- */

typedef struct {
    int32_t pageIdx;
    IStream *imgIStream;
    void (*setTransform)(float, float, float, float, float, float);
    void (*addTranslateTransform)(float, float);
    void (*setStrokeColor)(uint8_t, uint8_t, uint8_t);
    void (*resetStrokeColor)(void);
    void (*setFillColor)(uint8_t, uint8_t, uint8_t);
    void (*resetFillColor)(void);
    void (*setStrokeWidth)(float);
    void (*setOpacity)(float);
    void (*drawLine)(float, float, float, float);
    void (*drawRectangle)(float, float, float, float, float, float);
    void (*drawText)(const char *text, int length, float x, float y, const char *font, float size, int bold, int italic);
} render_params;

/* The page's outline in black, then its text line from the top, in Arial 12. */
HRESULT exportToGraphicsAdapter(engine *e, const render_params *p)
{
    HRESULT hr = check_page(e, p->pageIdx);
    if (hr != S_OK)
        return hr;
    const char *text = e->doc->pages[p->pageIdx];
    p->setTransform(1, 0, 0, 1, 0, 0);
    p->setStrokeColor(0, 0, 0);
    p->setStrokeWidth(1);
    p->resetFillColor();
    p->drawRectangle(0, 0, (float)e->doc->width, (float)e->doc->height, 0, 0);
    p->setFillColor(0, 0, 0);
    p->drawText(text, (int)strlen(text), 0, 0, "Arial", 12, 0, 0);
    return S_OK;
}

/* ---- merge contexts ------------------------------------------------------------------------- */

typedef struct {
    int output_format;
    char *output_path;
    IStream *output_stream;
    buffer documents;
} merge_context;

/* Until its output format is set, documents keep their own. */
merge_context *createMergeContext(void) { return calloc(1, sizeof(merge_context)); }

HRESULT getMergeContextOutputFormat(merge_context *c, int *val) { *val = c->output_format; return S_OK; }
HRESULT setMergeContextOutputFormat(merge_context *c, int val) { c->output_format = val; return S_OK; }
HRESULT setMergeContextIntProperty(merge_context *c, const uint16_t *name, int val) { return S_OK; }
HRESULT setMergeContextDoubleProperty(merge_context *c, const uint16_t *name, double val) { return S_OK; }
HRESULT setMergeContextStringProperty(merge_context *c, const uint16_t *name, const uint16_t *val) { return S_OK; }

HRESULT setMergeContextOutputUrl(merge_context *c, const uint16_t *url)
{
    free(c->output_path);
    c->output_path = utf8(url);
    return S_OK;
}

HRESULT setMergeContextOutputStream(merge_context *c, IStream *stream)
{
    c->output_stream = as_stream(stream);
    return c->output_stream ? S_OK : fail("The output is not a stream.");
}

HRESULT exportToMergeContext(engine *e, merge_context *c)
{
    return render_loaded(e, c->output_format ? c->output_format : e->output_format, &c->documents);
}

/* Writes every document exported into the context, in order. */
HRESULT closeMergeContext(merge_context *c)
{
    int written = c->output_path ? write_file(c->output_path, &c->documents)
                : c->output_stream ? write_stream(c->output_stream, &c->documents) : 1;
    if (c->output_stream)
        c->output_stream->vtbl->Release(c->output_stream);
    free(c->output_path);
    free(c->documents.data);
    free(c);
    return written ? S_OK : fail("Can't write the merged output.");
}

/* ---- DAL jobs --------------------------------------------------------------------------------- */

typedef struct {
    char *output_path;
    IStream *output_stream;
    buffer renderings, ids;
    engine_log log;
} dal_job;

dal_job *createDAL(void) { return calloc(1, sizeof(dal_job)); }

void disposeDAL(dal_job *d)
{
    if (d->output_stream)
        d->output_stream->vtbl->Release(d->output_stream);
    free(d->output_path);
    free(d->renderings.data);
    free(d->ids.data);
    free(d->log.events.data);
    free(d);
}

HRESULT dalSetProperty(dal_job *d, const uint16_t *name, const uint16_t *value) { return S_OK; }
HRESULT dalGetLog(dal_job *d, uint16_t **val) { return get_log_xml(&d->log, val); }

/*
 * Takes the job XML (text or a stream), which it renders first, and where the output goes (a path
 * or a stream).
 */
static HRESULT dal_begin(dal_job *d, buffer *xml, const char *encoding, const uint16_t *path, IStream *stream)
{
    char *error = NULL;
    document *doc = load(xml, encoding, NULL, &error);
    free(xml->data);
    if (!doc)
        return log_load_failure(&d->log, error);
    render(doc, 5, &d->renderings);
    log_rendered(&d->log, doc);
    free_document(doc);
    d->output_path = utf8(path);
    d->output_stream = as_stream(stream);
    return S_OK;
}

static buffer text_of(const uint16_t *xml)
{
    buffer b = { utf8(xml), 0 };
    b.len = strlen(b.data);
    return b;
}

static buffer stream_of(IStream *stream)
{
    buffer b = { 0 };
    read_stream(stream, &b);
    return b;
}

HRESULT dalBeginXmlToFile(dal_job *d, const uint16_t *xml, const uint16_t *output)
{
    buffer b = text_of(xml);
    return dal_begin(d, &b, "UTF-8", output, NULL);
}

HRESULT dalBeginXmlToStream(dal_job *d, const uint16_t *xml, IStream *output)
{
    buffer b = text_of(xml);
    return dal_begin(d, &b, "UTF-8", NULL, output);
}

HRESULT dalBeginStreamToFile(dal_job *d, IStream *xml, const uint16_t *output)
{
    buffer b = stream_of(xml);
    return dal_begin(d, &b, NULL, output, NULL);
}

HRESULT dalBeginStreamToStream(dal_job *d, IStream *xml, IStream *output)
{
    buffer b = stream_of(xml);
    return dal_begin(d, &b, NULL, NULL, output);
}

/* Renders a document with its properties "k=v;k=v", whose id names it in the log at the end. */
static HRESULT dal_add(dal_job *d, buffer *xml, const char *url, const uint16_t *properties)
{
    char *error = NULL, *props = utf8(properties), *id = props ? strstr(props, "id=") : NULL;
    document *doc = load(xml, NULL, url, &error);
    if (!doc) {
        free(props);
        return log_load_failure(&d->log, error);
    }
    render(doc, 5, &d->renderings);
    log_rendered(&d->log, doc);
    id = id ? id + 3 : "";
    append(&d->ids, id, strcspn(id, ";"));
    append(&d->ids, "", 1);
    free_document(doc);
    free(props);
    return S_OK;
}

HRESULT dalAddDocumentUrl(dal_job *d, const uint16_t *url, const uint16_t *properties)
{
    char *path = utf8(url);
    HRESULT hr = dal_add(d, NULL, local_path(path), properties);
    free(path);
    return hr;
}

HRESULT dalAddDocumentStream(dal_job *d, IStream *stream, const uint16_t *properties)
{
    buffer b = stream_of(stream);
    HRESULT hr = dal_add(d, &b, NULL, properties);
    free(b.data);
    return hr;
}

/* Writes the renderings in order and logs each document's id. */
HRESULT dalEnd(dal_job *d)
{
    int written = d->output_path ? write_file(d->output_path, &d->renderings) : write_stream(d->output_stream, &d->renderings);
    for (size_t at = 0; at < d->ids.len; at += strlen(d->ids.data + at) + 1) {
        char *event;
        asprintf(&event, "Document %s added to the output", d->ids.data + at);
        log_event(&d->log, "Information", event);
        free(event);
    }
    return written ? S_OK : log_fail(&d->log, "Can't write the output.");
}
