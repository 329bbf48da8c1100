/*
 * RCStreamLib.dll stand-in. RawCapConv drives the maker's native engine (a codec, a converter and
 * a video renderer) through six exports and four COM interfaces; that engine cannot be had and is
 * not rebuilt here. This plain replacement lets RawCapConv's own code run:
 * - RawCap_CheckStream takes a RIFF "AVI " file as a one-part recording; anything else is refused.
 * - RawCap_CodecDescFromFCC knows no codec.
 * - The stream reader reads the given files back to back, sharing them for reading only.
 * - The converter copies that stream into the output file.
 * - The sample grabber hands back black 32-bit RGB frames at the size of the AVI's first strf.
 * - The player keeps its state, position and volume, and draws nothing.
 * Interfaces, GUIDs and method order follow RawCapConv's AVIBuilder.2.cs. The exported functions
 * return a Win32 BOOL; the interface methods return an HRESULT and give their booleans back as
 * VARIANT_BOOL, the default for a bool parameter of a COM interface method.
 */
#define WIN32_LEAN_AND_MEAN
#include <windows.h>
#include <oleauto.h>
#include <string.h>
#include <stdlib.h>

#define EXPORT __declspec(dllexport)
#define VB(x) ((x) ? VARIANT_TRUE : VARIANT_FALSE)

static const GUID IID_Unknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_RCConverter = {0xDD6CF92D, 0x601B, 0x457f, {0x94, 0x30, 0x96, 0xB2, 0xD8, 0xC9, 0xBC, 0xFC}};
static const GUID IID_RCPlayer = {0x28F48A15, 0xE8E6, 0x487d, {0x8E, 0x36, 0xA9, 0xE5, 0xFB, 0xD4, 0x81, 0x23}};
static const GUID IID_RCSampleGrabber = {0xA5FD5A74, 0x9AE7, 0x40ce, {0x9D, 0xA9, 0x92, 0x07, 0x66, 0x32, 0xBC, 0x6E}};
static const GUID IID_RCStreamReader = {0xE41F8701, 0x75BB, 0x4c3c, {0x87, 0x97, 0x98, 0x73, 0x0F, 0xB2, 0xE9, 0x3F}};

/* Every object starts with its vtable, its reference count, the GUID it answers and its destructor. */
typedef struct Object Object;
typedef struct { void *slot[16]; } VTable;
struct Object {
    const VTable *vtbl;
    LONG refs;
    const GUID *iid;
    void (*destroy)(Object *self);
};

static HRESULT STDMETHODCALLTYPE Object_QueryInterface(Object *self, REFIID riid, void **out)
{
    if (IsEqualGUID(riid, &IID_Unknown) || IsEqualGUID(riid, self->iid)) {
        InterlockedIncrement(&self->refs);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static ULONG STDMETHODCALLTYPE Object_AddRef(Object *self)
{
    return InterlockedIncrement(&self->refs);
}

static ULONG STDMETHODCALLTYPE Object_Release(Object *self)
{
    LONG refs = InterlockedDecrement(&self->refs);
    if (refs == 0) {
        self->destroy(self);
        free(self);
    }
    return refs;
}

static void *NewObject(size_t size, const VTable *vtbl, const GUID *iid, void (*destroy)(Object *))
{
    Object *self = calloc(1, size);
    if (self) {
        self->vtbl = vtbl;
        self->refs = 1;
        self->iid = iid;
        self->destroy = destroy;
    }
    return self;
}

/* ---- IRCStreamReader: the files of a recording, read back to back ---- */

typedef struct {
    Object base;
    int count;
    HANDLE *files;
    LONGLONG *sizes;
    LONGLONG length;
    LONGLONG position;
    BOOL ok;
} Stream;

/* Calls into any IRCStreamReader through its vtable, so a reader made elsewhere works too. */
typedef HRESULT (STDMETHODCALLTYPE *CanReadFn)(Object *, VARIANT_BOOL *);
typedef HRESULT (STDMETHODCALLTYPE *SeekFn)(Object *, LONGLONG, UINT, VARIANT_BOOL *);
typedef HRESULT (STDMETHODCALLTYPE *ReadFn)(Object *, void *, UINT, UINT *, VARIANT_BOOL *);
typedef HRESULT (STDMETHODCALLTYPE *GetLongFn)(Object *, LONGLONG *);

static BOOL StreamSeek(Object *s, LONGLONG pos)
{
    VARIANT_BOOL ret = VARIANT_FALSE;
    ((SeekFn)s->vtbl->slot[4])(s, pos, FILE_BEGIN, &ret);
    return ret != VARIANT_FALSE;
}

static UINT StreamRead(Object *s, void *buf, UINT size)
{
    UINT read = 0;
    VARIANT_BOOL ret = VARIANT_FALSE;
    ((ReadFn)s->vtbl->slot[5])(s, buf, size, &read, &ret);
    return ret != VARIANT_FALSE ? read : 0;
}

static LONGLONG StreamLength(Object *s)
{
    LONGLONG length = 0;
    ((GetLongFn)s->vtbl->slot[6])(s, &length);
    return length;
}

static HRESULT STDMETHODCALLTYPE Stream_CanRead(Stream *self, VARIANT_BOOL *ret)
{
    *ret = VB(self->ok);
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Stream_Seek(Stream *self, LONGLONG offset, UINT method, VARIANT_BOOL *ret)
{
    LONGLONG base = method == FILE_BEGIN ? 0 : method == FILE_CURRENT ? self->position : self->length;
    *ret = VB(method <= FILE_END && base + offset >= 0);
    if (*ret)
        self->position = base + offset;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Stream_Read(Stream *self, void *buf, UINT size, UINT *read, VARIANT_BOOL *ret)
{
    LONGLONG start = 0;
    *read = 0;
    *ret = VB(self->ok);
    for (int i = 0; i < self->count && *read < size && self->ok; start += self->sizes[i++]) {
        if (self->position >= start + self->sizes[i])
            continue;
        LARGE_INTEGER at;
        DWORD want = (DWORD)min((LONGLONG)(size - *read), start + self->sizes[i] - self->position), got = 0;
        at.QuadPart = self->position - start;
        if (!SetFilePointerEx(self->files[i], at, NULL, FILE_BEGIN) || !ReadFile(self->files[i], (BYTE *)buf + *read, want, &got, NULL)) {
            *ret = VARIANT_FALSE;
            break;
        }
        *read += got;
        self->position += got;
        if (got < want)
            break;
    }
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Stream_GetLength(Stream *self, LONGLONG *ret)
{
    *ret = self->length;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Stream_GetPosition(Stream *self, LONGLONG *ret)
{
    *ret = self->position;
    return S_OK;
}

static void Stream_Destroy(Object *base)
{
    Stream *self = (Stream *)base;
    for (int i = 0; i < self->count; i++)
        if (self->files[i] != INVALID_HANDLE_VALUE)
            CloseHandle(self->files[i]);
    free(self->files);
    free(self->sizes);
}

static const VTable StreamVTable = {{Object_QueryInterface, Object_AddRef, Object_Release,
    Stream_CanRead, Stream_Seek, Stream_Read, Stream_GetLength, Stream_GetPosition}};

/* ---- IRCConverter: copies the stream into the output file ---- */

typedef struct {
    Object base;
    Object *stream;
    WCHAR *file;
    volatile LONGLONG done;
    volatile LONGLONG total;
} Converter;

static HRESULT STDMETHODCALLTYPE Converter_Process(Converter *self, HANDLE cancel, UINT *ret)
{
    const UINT bufSize = 1 << 20;
    BYTE *buf = malloc(bufSize);
    HANDLE out = CreateFileW(self->file, GENERIC_WRITE, FILE_SHARE_READ, NULL, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
    if (out == INVALID_HANDLE_VALUE || !buf) {
        *ret = out == INVALID_HANDLE_VALUE ? GetLastError() : ERROR_OUTOFMEMORY;
        if (out != INVALID_HANDLE_VALUE)
            CloseHandle(out);
        free(buf);
        return S_OK;
    }
    InterlockedExchange64(&self->done, 0);
    *ret = StreamSeek(self->stream, 0) ? ERROR_SUCCESS : ERROR_READ_FAULT;
    while (*ret == ERROR_SUCCESS && self->done < self->total) {
        if (WaitForSingleObject(cancel, 0) == WAIT_OBJECT_0) {
            *ret = ERROR_OPERATION_ABORTED;
            break;
        }
        DWORD written;
        UINT read = StreamRead(self->stream, buf, bufSize);
        if (read == 0) {
            *ret = ERROR_READ_FAULT;
        } else if (!WriteFile(out, buf, read, &written, NULL) || written != read) {
            *ret = GetLastError();
        } else {
            InterlockedExchangeAdd64(&self->done, read);
        }
    }
    CloseHandle(out);
    free(buf);
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Converter_GetProcessState(Converter *self, LONGLONG *current, LONGLONG *max)
{
    *current = self->done;
    *max = self->total;
    return S_OK;
}

static void Converter_Destroy(Object *base)
{
    Converter *self = (Converter *)base;
    Object_Release(self->stream);
    free(self->file);
}

static const VTable ConverterVTable = {{Object_QueryInterface, Object_AddRef, Object_Release,
    Converter_Process, Converter_GetProcessState}};

/* ---- IRCSampleGrabber and IRCPlayer: the same first eight methods over a bound stream ---- */

typedef struct {
    Object base;
    Object *stream;
    int state;
    LONGLONG stop;
    LONGLONG position;
    BITMAPINFOHEADER format;
    BOOL hasFormat;
    HWND window;
    RECT area;
    int volume;
} Media;

/* Finds the first chunk named fcc under start..end, descending into every list but movi. */
static BOOL FindChunk(Object *stream, LONGLONG start, LONGLONG end, const char *fcc, LONGLONG *at, DWORD *size)
{
    while (start + 8 <= end) {
        char head[12];
        DWORD length;
        if (!StreamSeek(stream, start) || StreamRead(stream, head, 12) < 8)
            return FALSE;
        memcpy(&length, head + 4, 4);
        if (memcmp(head, fcc, 4) == 0) {
            *at = start + 8;
            *size = length;
            return TRUE;
        }
        if ((memcmp(head, "RIFF", 4) == 0 || memcmp(head, "LIST", 4) == 0) && memcmp(head + 8, "movi", 4) != 0
            && FindChunk(stream, start + 12, min(end, start + 8 + (LONGLONG)length), fcc, at, size))
            return TRUE;
        start += 8 + (LONGLONG)length + (length & 1);
    }
    return FALSE;
}

static HRESULT STDMETHODCALLTYPE Media_BindStream(Media *self, Object *stream, VARIANT_BOOL *ret)
{
    LONGLONG at;
    DWORD size, frames = 0;
    if (self->stream)
        Object_Release(self->stream);
    self->stream = stream;
    self->state = 0;
    self->position = 0;
    self->stop = 0;
    self->hasFormat = FALSE;
    if (stream) {
        Object_AddRef(stream);
        LONGLONG length = StreamLength(stream);
        if (FindChunk(stream, 0, length, "strh", &at, &size) && size >= 36 && StreamSeek(stream, at + 32))
            StreamRead(stream, &frames, 4);
        self->stop = frames;
        memset(&self->format, 0, sizeof(self->format));
        self->hasFormat = FindChunk(stream, 0, length, "strf", &at, &size) && size >= sizeof(BITMAPINFOHEADER)
            && StreamSeek(stream, at) && StreamRead(stream, &self->format, sizeof(BITMAPINFOHEADER)) == sizeof(BITMAPINFOHEADER);
    }
    *ret = VARIANT_TRUE;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Media_GetState(Media *self, int timeout, int *state, VARIANT_BOOL *ret)
{
    *state = self->state;
    *ret = VARIANT_TRUE;
    return S_OK;
}

static HRESULT SetState(Media *self, int state, VARIANT_BOOL *ret)
{
    *ret = VB(self->stream != NULL);
    if (self->stream)
        self->state = state;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Media_Start(Media *self, VARIANT_BOOL *ret) { return SetState(self, 2, ret); }
static HRESULT STDMETHODCALLTYPE Media_Stop(Media *self, VARIANT_BOOL *ret) { return SetState(self, 0, ret); }
static HRESULT STDMETHODCALLTYPE Media_Pause(Media *self, VARIANT_BOOL *ret) { return SetState(self, 1, ret); }

static HRESULT STDMETHODCALLTYPE Media_GetStopPosition(Media *self, LONGLONG *stop, VARIANT_BOOL *ret)
{
    *stop = self->stop;
    *ret = VB(self->stream != NULL);
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Media_GetCurrentPosition(Media *self, LONGLONG *current, VARIANT_BOOL *ret)
{
    *current = self->position;
    *ret = VB(self->stream != NULL);
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Media_SetPosition(Media *self, LONGLONG pos, VARIANT_BOOL *ret)
{
    *ret = VB(self->stream != NULL && pos >= 0 && pos <= self->stop);
    if (*ret)
        self->position = pos;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Grabber_GetFormat(Media *self, BITMAPINFOHEADER *format, VARIANT_BOOL *ret)
{
    memset(format, 0, sizeof(*format));
    format->biSize = sizeof(*format);
    format->biWidth = self->format.biWidth;
    format->biHeight = self->format.biHeight;
    format->biPlanes = 1;
    format->biBitCount = 32;
    format->biCompression = BI_RGB;
    *ret = VB(self->hasFormat);
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Grabber_WaitForSample(Media *self, BYTE *buf, int width, int height, int bits, int pitch, UINT timeout, VARIANT_BOOL *ret)
{
    *ret = VB(self->stream != NULL && buf != NULL);
    if (*ret)
        memset(buf, 0, (size_t)pitch * height);
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Player_SetWindow(Media *self, HWND window, VARIANT_BOOL *ret)
{
    self->window = window;
    *ret = VARIANT_TRUE;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Player_UpdateDrawArea(Media *self, RECT *area)
{
    self->area = *area;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Player_DrawWindow(Media *self)
{
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Player_GetAudioVolume(Media *self, int *volume, VARIANT_BOOL *ret)
{
    *volume = self->volume;
    *ret = VARIANT_TRUE;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE Player_SetAudioVolume(Media *self, int volume, VARIANT_BOOL *ret)
{
    self->volume = volume;
    *ret = VARIANT_TRUE;
    return S_OK;
}

static void Media_Destroy(Object *base)
{
    Media *self = (Media *)base;
    if (self->stream)
        Object_Release(self->stream);
}

static const VTable GrabberVTable = {{Object_QueryInterface, Object_AddRef, Object_Release,
    Media_BindStream, Media_GetState, Media_Start, Media_Stop, Media_Pause, Media_GetStopPosition,
    Media_GetCurrentPosition, Media_SetPosition, Grabber_GetFormat, Grabber_WaitForSample}};

static const VTable PlayerVTable = {{Object_QueryInterface, Object_AddRef, Object_Release,
    Media_BindStream, Media_GetState, Media_Start, Media_Stop, Media_Pause, Media_GetStopPosition,
    Media_GetCurrentPosition, Media_SetPosition, Player_SetWindow, Player_UpdateDrawArea,
    Player_DrawWindow, Player_GetAudioVolume, Player_SetAudioVolume}};

/* ---- Exports ---- */

EXPORT BOOL WINAPI RawCap_CheckStream(LPCWSTR path, GUID *id, UINT *t, UINT *st, UINT *l, UINT *w)
{
    char head[12];
    DWORD read = 0;
    LARGE_INTEGER size;
    HANDLE file = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, NULL);
    if (file == INVALID_HANDLE_VALUE)
        return FALSE;
    BOOL ok = ReadFile(file, head, 12, &read, NULL) && read == 12 && memcmp(head, "RIFF", 4) == 0 && memcmp(head + 8, "AVI ", 4) == 0
        && GetFileSizeEx(file, &size);
    CloseHandle(file);
    if (!ok)
        return FALSE;
    /* The id is a plain 128-bit hash of the path, so every file is a recording of its own. */
    BYTE hash[16];
    for (int i = 0; i < 16; i++)
        hash[i] = (BYTE)(0x6b + 31 * i);
    for (int n = 0; path[n]; n++)
        for (int i = 0; i < 16; i++)
            hash[i] = (BYTE)((hash[i] ^ (BYTE)(path[n] >> (i & 1) * 8)) * 0x93 + n);
    memcpy(id, hash, 16);
    *t = 0;
    *st = 1;
    *l = size.LowPart;
    *w = (UINT)size.HighPart;
    return TRUE;
}

EXPORT BOOL WINAPI RawCap_CodecDescFromFCC(UINT fcc, LPWSTR *desc)
{
    *desc = NULL;
    return FALSE;
}

EXPORT BOOL WINAPI RawCap_CreateRCStream(LPCWSTR *files, int count, Object **out)
{
    *out = NULL;
    Stream *self = NewObject(sizeof(Stream), &StreamVTable, &IID_RCStreamReader, Stream_Destroy);
    if (!self)
        return FALSE;
    self->count = count;
    self->files = calloc(count > 0 ? count : 1, sizeof(HANDLE));
    self->sizes = calloc(count > 0 ? count : 1, sizeof(LONGLONG));
    self->ok = self->files && self->sizes;
    for (int i = 0; self->ok && i < count; i++) {
        LARGE_INTEGER size;
        self->files[i] = CreateFileW(files[i], GENERIC_READ, FILE_SHARE_READ, NULL, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, NULL);
        self->ok = self->files[i] != INVALID_HANDLE_VALUE && GetFileSizeEx(self->files[i], &size);
        self->sizes[i] = self->ok ? size.QuadPart : 0;
        self->length += self->sizes[i];
        for (int j = i + 1; !self->ok && j < count; j++)
            self->files[j] = INVALID_HANDLE_VALUE;
    }
    if (!self->ok) {
        self->count = self->files ? count : 0;
        Object_Release(&self->base);
        return FALSE;
    }
    *out = &self->base;
    return TRUE;
}

EXPORT BOOL WINAPI RawCap_CreateConverter(Object *stream, LPCWSTR file, Object **out)
{
    *out = NULL;
    if (!stream || !file)
        return FALSE;
    Converter *self = NewObject(sizeof(Converter), &ConverterVTable, &IID_RCConverter, Converter_Destroy);
    if (!self)
        return FALSE;
    self->file = _wcsdup(file);
    self->stream = stream;
    self->total = StreamLength(stream);
    Object_AddRef(stream);
    *out = &self->base;
    return TRUE;
}

EXPORT BOOL WINAPI RawCap_CreateRCSampleGrabber(Object **out)
{
    *out = NewObject(sizeof(Media), &GrabberVTable, &IID_RCSampleGrabber, Media_Destroy);
    return *out != NULL;
}

EXPORT BOOL WINAPI RawCap_CreateRCPlayer(Object **out)
{
    Media *self = NewObject(sizeof(Media), &PlayerVTable, &IID_RCPlayer, Media_Destroy);
    if (self)
        self->volume = 100;
    *out = &self->base;
    return self != NULL;
}
