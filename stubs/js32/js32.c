/*
 * Stand-in for js32.dll, the native JavaScript engine (old SpiderMonkey C API) that smnetjs
 * calls through DllImport. It exports only the JS_* functions smnetjs calls and hands the work to
 * Duktape, compiled into this library from the source of Debian's duktape-dev
 * (/usr/share/duktape/duktape.c) with the execution-timeout hook switched on.
 *
 * jsvals stay 32-bit ints: objects, strings and doubles are small handles (slot << 3 | tag) into
 * one slot table, never real pointers. One Duktape heap per context. Every entry point runs its
 * Duktape work inside duk_safe_call. A native that returns false, or an operation limit that is
 * spent, ends the script without a report and the call returns false. One operation of the limit
 * counts as OPWEIGHT bytecode instructions, checked every 256K instructions.
 */
#define DUK_COMPILING_DUKTAPE
#include "duk_config.h"
#undef DUK_EXTERNAL_DECL
#undef DUK_EXTERNAL
#define DUK_EXTERNAL_DECL extern
#define DUK_EXTERNAL
#define DUK_USE_INTERRUPT_COUNTER
int js32_exec_timeout_check(void *udata);
#define DUK_USE_EXEC_TIMEOUT_CHECK(u) js32_exec_timeout_check((u))
#include "duktape.c"

#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <stdio.h>
#include <math.h>

#define API __attribute__((visibility("default")))
#define OPWEIGHT 1024.0
#define JSVAL_VOID ((int32_t) 0x80000001)
#define HID_SLOT DUK_HIDDEN_SYMBOL("js32s")
#define HID_CLASS DUK_HIDDEN_SYMBOL("js32c")
#define HID_OP DUK_HIDDEN_SYMBOL("js32o")

typedef int (*native_fn)(void *cx, void *obj, uint32_t argc, int32_t *argv, int32_t *rval);
typedef int (*prop_fn)(void *cx, void *obj, int32_t id, int32_t *vp);
typedef void (*fin_fn)(void *cx, void *obj);
typedef int (*opcb_fn)(void *cx);

/* Layouts of JS.cs's structs on LP64 Mono. */
typedef struct { const char *filename; uint32_t lineno; const char *linebuf; const char *tokenptr;
	const void *uclinebuf; const void *uctokenptr; uint32_t flags; uint32_t errorNumber;
	const void *ucmessage; const void **messageArgs; } js32_report;
typedef void (*reporter_fn)(void *cx, const char *msg, js32_report *r);
typedef struct { const char *name; uint32_t flags; void *ops[16]; } js32_class;
typedef struct { const char *name; int8_t tinyid; uint8_t flags; void *getter; void *setter; } js32_pspec;
typedef struct { const char *name; void *call; uint16_t nargs; uint16_t flags; uint32_t extra; } js32_fspec;

typedef struct crec { struct crec *next; const void *addr; js32_class raw; char *name; } crec;

typedef struct js32cx {
	struct js32cx *next;
	duk_context *ctx;
	void *refs, *handler;
	int32_t global;
	int depth, dead, destroying, abort;
	long ticks;
	uint32_t oplimit;
	opcb_fn opcb;
	reporter_fn reporter;
	crec *classes;
	int *temps, ntemps, captemps;
} js32cx;

enum { K_FREE, K_OBJ, K_STR, K_DBL };
typedef struct { int kind, lock, tmp, perm, fin, ref, next; js32cx *cx; void *hp, *hp2; char *str; double d; } slot_t;

API void JS_DestroyContext(struct js32cx *cx);

static slot_t *slots;
static int nslots = 1, capslots, freeslot;
static js32cx *contexts;

API int JS_PropertyStub(void *cx, void *obj, int32_t id, int32_t *vp) { return 1; }
API int JS_EnumerateStub(void *cx, void *obj) { return 1; }
API int JS_ResolveStub(void *cx, void *obj, int32_t id) { return 1; }
API int JS_ConvertStub(void *cx, void *obj, int type, int32_t *vp) { return 1; }
API void JS_FinalizeStub(void *cx, void *obj) { }

static int is_stub(void *p)
{
	return p == NULL || p == (void *) JS_PropertyStub || p == (void *) JS_EnumerateStub ||
		p == (void *) JS_ResolveStub || p == (void *) JS_ConvertStub || p == (void *) JS_FinalizeStub;
}

/* ---- slots and handles ---- */

static int slot_new(js32cx *cx, int kind)
{
	int s;
	if (freeslot) {
		s = freeslot;
		freeslot = slots[s].next;
	} else {
		if (nslots >= capslots) {
			capslots = capslots ? capslots * 2 : 1024;
			slots = realloc(slots, sizeof(slot_t) * capslots);
		}
		s = nslots++;
	}
	memset(&slots[s], 0, sizeof(slot_t));
	slots[s].kind = kind;
	slots[s].cx = cx;
	return s;
}

static void slot_free(int s)
{
	free(slots[s].str);
	memset(&slots[s], 0, sizeof(slot_t));
	slots[s].next = freeslot;
	freeslot = s;
}

static slot_t *slot_of(int32_t h, int kind)
{
	int s = (int) ((uint32_t) h >> 3);
	if (h <= 0 || s >= nslots || slots[s].kind != kind)
		return NULL;
	return &slots[s];
}

static void temp_add(js32cx *cx, int s)
{
	if (cx->ntemps >= cx->captemps) {
		cx->captemps = cx->captemps ? cx->captemps * 2 : 256;
		cx->temps = realloc(cx->temps, sizeof(int) * cx->captemps);
	}
	cx->temps[cx->ntemps++] = s;
	slots[s].tmp++;
}

/* Keeps an object slot strongly referenced from the heap stash. */
static void ref_on(js32cx *cx, duk_context *ctx, int s)
{
	if (slots[s].kind != K_OBJ || slots[s].ref)
		return;
	duk_push_heapptr(ctx, cx->refs);
	duk_push_heapptr(ctx, slots[s].hp);
	duk_put_prop_index(ctx, -2, (duk_uarridx_t) s);
	duk_pop(ctx);
	slots[s].ref = 1;
}

/* Drops the strong reference once nothing holds the slot; a class instance then stays weak until
 * its finalizer frees the slot, any other slot is freed now. */
static void relax(js32cx *cx, duk_context *ctx, int s)
{
	slot_t *e = &slots[s];
	int ref;
	if (e->perm || e->lock > 0 || e->tmp > 0)
		return;
	if (e->kind != K_OBJ) {
		slot_free(s);
		return;
	}
	ref = e->ref;
	e->ref = 0;
	if (!e->fin)
		slot_free(s);
	if (ref) {
		duk_push_heapptr(ctx, cx->refs);
		duk_del_prop_index(ctx, -1, (duk_uarridx_t) s);
		duk_pop(ctx);
	}
}

static void release_to(js32cx *cx, duk_context *ctx, int mark)
{
	while (cx->ntemps > mark) {
		int s = cx->temps[--cx->ntemps];
		slots[s].tmp--;
		relax(cx, ctx, s);
	}
}

/* Releases every temporary of the context but the handles in keep (the call's obj and argv). */
static void flush(js32cx *cx, duk_context *ctx, void *obj, const int32_t *keep, int nkeep)
{
	int n0 = cx->ntemps, i, *old;
	slot_t *e;
	if ((e = slot_of((int32_t) (intptr_t) obj, K_OBJ)) && e->cx == cx)
		temp_add(cx, (int) (e - slots));
	for (i = 0; i < nkeep; i++) {
		int32_t v = keep[i];
		if (((v & 7) == 0 && (e = slot_of(v, K_OBJ)) && e->cx == cx) ||
				((v & 7) == 4 && (e = slot_of(v & ~7, K_STR))) || ((v & 7) == 2 && (e = slot_of(v & ~7, K_DBL))))
			temp_add(cx, (int) (e - slots));
	}
	old = malloc(sizeof(int) * (n0 + 1));
	memcpy(old, cx->temps, sizeof(int) * n0);
	memmove(cx->temps, cx->temps + n0, sizeof(int) * (cx->ntemps - n0));
	cx->ntemps -= n0;
	for (i = 0; i < n0; i++) {
		slots[old[i]].tmp--;
		relax(cx, ctx, old[i]);
	}
	free(old);
}

static js32cx *get_cx(duk_context *ctx)
{
	duk_memory_functions mf;
	duk_get_memory_functions(ctx, &mf);
	return (js32cx *) mf.udata;
}

static int live(js32cx *cx)
{
	js32cx *c;
	for (c = contexts; c; c = c->next)
		if (c == cx)
			return !cx->dead && !cx->destroying;
	return 0;
}

/* Handle of the object at idx; the object gets a slot recorded in a hidden property of its
 * target, so one object (and a proxy with its target) keeps one handle. */
static int32_t obj_handle(js32cx *cx, duk_context *ctx, duk_idx_t idx)
{
	void *p;
	int s = 0;
	idx = duk_normalize_index(ctx, idx);
	p = duk_get_heapptr(ctx, idx);
	duk_get_prop_string(ctx, idx, HID_SLOT);
	if (duk_is_number(ctx, -1))
		s = duk_get_int(ctx, -1);
	duk_pop(ctx);
	if (!(s > 0 && s < nslots && slots[s].kind == K_OBJ && slots[s].cx == cx &&
			(slots[s].hp == p || slots[s].hp2 == p))) {
		s = slot_new(cx, K_OBJ);
		slots[s].hp = p;
		duk_push_int(ctx, s);
		duk_put_prop_string(ctx, idx, HID_SLOT);
	}
	temp_add(cx, s);
	ref_on(cx, ctx, s);
	return s << 3;
}

static int32_t new_double(js32cx *cx, double d)
{
	int s;
	if (d == floor(d) && fabs(d) <= 0x3FFFFFFF && !(d == 0 && signbit(d)))
		return (int32_t) ((uint32_t) (int32_t) d << 1) | 1;
	s = slot_new(cx, K_DBL);
	slots[s].d = d;
	temp_add(cx, s);
	return (s << 3) | 2;
}

static int32_t new_string(js32cx *cx, const char *str, size_t len)
{
	int s = slot_new(cx, K_STR);
	slots[s].str = malloc(len + 1);
	memcpy(slots[s].str, str, len);
	slots[s].str[len] = 0;
	temp_add(cx, s);
	return s << 3;
}

static int32_t to_jsval(js32cx *cx, duk_context *ctx, duk_idx_t idx)
{
	duk_size_t len;
	const char *str;
	switch (duk_get_type(ctx, idx)) {
	case DUK_TYPE_NULL: return 0;
	case DUK_TYPE_BOOLEAN: return duk_get_boolean(ctx, idx) ? 14 : 6;
	case DUK_TYPE_NUMBER: return new_double(cx, duk_get_number(ctx, idx));
	case DUK_TYPE_STRING:
		str = duk_get_lstring(ctx, idx, &len);
		return new_string(cx, str, len) | 4;
	case DUK_TYPE_OBJECT: return obj_handle(cx, ctx, idx);
	default: return JSVAL_VOID;
	}
}

static void push_jsval(js32cx *cx, duk_context *ctx, int32_t v)
{
	slot_t *e;
	if (v == 0)
		duk_push_null(ctx);
	else if (v == JSVAL_VOID)
		duk_push_undefined(ctx);
	else if (v & 1)
		duk_push_int(ctx, v >> 1);
	else switch (v & 7) {
	case 0:
		if ((e = slot_of(v, K_OBJ)) && e->cx == cx)
			duk_push_heapptr(ctx, e->hp);
		else
			duk_push_null(ctx);
		break;
	case 2:
		duk_push_number(ctx, (e = slot_of(v & ~7, K_DBL)) ? e->d : NAN);
		break;
	case 4:
		duk_push_string(ctx, (e = slot_of(v & ~7, K_STR)) ? e->str : "");
		break;
	case 6:
		if (v == 6 || v == 14)
			duk_push_boolean(ctx, v == 14);
		else
			duk_push_undefined(ctx);
		break;
	default:
		duk_push_undefined(ctx);
	}
}

/* ---- classes, objects and trampolines ---- */

static crec *class_of(js32cx *cx, const void *clasp)
{
	crec *c;
	for (c = cx->classes; c; c = c->next)
		if (c->addr == clasp && !memcmp(&c->raw, clasp, sizeof(js32_class)))
			return c;
	c = calloc(1, sizeof(crec));
	c->addr = clasp;
	memcpy(&c->raw, clasp, sizeof(js32_class));
	c->name = strdup(c->raw.name ? c->raw.name : "Object");
	c->next = cx->classes;
	cx->classes = c;
	return c;
}

static void *hidden_ptr(duk_context *ctx, duk_idx_t idx, const char *key)
{
	void *p;
	duk_get_prop_string(ctx, idx, key);
	p = duk_get_pointer(ctx, -1);
	duk_pop(ctx);
	return p;
}

static void *current_ptr(duk_context *ctx, const char *key)
{
	void *p;
	duk_push_current_function(ctx);
	p = hidden_ptr(ctx, -1, key);
	duk_pop(ctx);
	return p;
}

/* Ends the running script: the timeout hook keeps failing until the outermost call returns. */
static duk_ret_t abort_script(js32cx *cx, duk_context *ctx)
{
	cx->abort = 1;
	((duk_hthread *) ctx)->interrupt_counter = 0;
	return duk_error(ctx, DUK_ERR_ERROR, "aborted");
}

int js32_exec_timeout_check(void *udata)
{
	js32cx *cx = (js32cx *) udata;
	if (cx == NULL || cx->destroying)
		return 0;
	if (cx->abort || cx->dead)
		return 1;
	if (cx->opcb && cx->oplimit) {
		cx->ticks++;
		if ((double) cx->ticks * DUK_HTHREAD_INTCTR_DEFAULT >= (double) cx->oplimit * OPWEIGHT) {
			cx->ticks = 0;
			if (!cx->opcb(cx)) {
				cx->abort = 1;
				return 1;
			}
		}
	}
	return 0;
}

static int32_t this_handle(js32cx *cx, duk_context *ctx)
{
	int32_t h = cx->global;
	duk_push_this(ctx);
	if (duk_is_object(ctx, -1))
		h = obj_handle(cx, ctx, -1);
	duk_pop(ctx);
	return h;
}

static int index_key(duk_context *ctx, duk_idx_t idx)
{
	const char *k;
	long n = 0;
	if (duk_is_number(ctx, idx)) {
		double d = duk_get_number(ctx, idx);
		return (d >= 0 && d <= 0x3FFFFFFF && d == floor(d)) ? (int) d : -1;
	}
	k = duk_get_string(ctx, idx);
	if (k == NULL || !*k || (k[0] == '0' && k[1]))
		return -1;
	for (; *k; k++) {
		if (*k < '0' || *k > '9' || (n = n * 10 + (*k - '0')) > 0x3FFFFFFF)
			return -1;
	}
	return (int) n;
}

/* Proxy traps of indexed classes: index keys go to the class's get/setProperty ops. */
static duk_ret_t get_trap(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	int i = index_key(ctx, 1), mark = cx->ntemps;
	crec *c = hidden_ptr(ctx, 0, HID_CLASS);
	int32_t vp = JSVAL_VOID, h;
	if (i < 0 || c == NULL || is_stub(c->raw.ops[2])) {
		duk_dup(ctx, 1);
		duk_get_prop(ctx, 0);
		return 1;
	}
	h = obj_handle(cx, ctx, 0);
	duk_dup(ctx, 1);
	if (duk_has_prop(ctx, 0)) {
		duk_get_prop_index(ctx, 0, (duk_uarridx_t) i);
		vp = to_jsval(cx, ctx, -1);
		duk_pop(ctx);
	}
	if (!((prop_fn) c->raw.ops[2])(cx, (void *) (intptr_t) h, (i << 1) | 1, &vp) || cx->dead)
		return abort_script(cx, ctx);
	push_jsval(cx, ctx, vp);
	release_to(cx, ctx, mark);
	return 1;
}

static duk_ret_t set_trap(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	int i = index_key(ctx, 1), mark = cx->ntemps;
	crec *c = hidden_ptr(ctx, 0, HID_CLASS);
	int32_t vp, h;
	if (i < 0 || c == NULL || is_stub(c->raw.ops[3])) {
		duk_dup(ctx, 1);
		duk_dup(ctx, 2);
		duk_put_prop(ctx, 0);
	} else {
		h = obj_handle(cx, ctx, 0);
		vp = to_jsval(cx, ctx, 2);
		if (!((prop_fn) c->raw.ops[3])(cx, (void *) (intptr_t) h, (i << 1) | 1, &vp) || cx->dead)
			return abort_script(cx, ctx);
		push_jsval(cx, ctx, vp);
		duk_put_prop_index(ctx, 0, (duk_uarridx_t) i);
		release_to(cx, ctx, mark);
	}
	duk_push_true(ctx);
	return 1;
}

static duk_ret_t fin_tramp(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	void *p = duk_get_heapptr(ctx, 0);
	crec *c = hidden_ptr(ctx, 0, HID_CLASS);
	int s = 0;
	duk_get_prop_string(ctx, 0, HID_SLOT);
	if (duk_is_number(ctx, -1))
		s = duk_get_int(ctx, -1);
	duk_pop(ctx);
	if (s > 0 && s < nslots && slots[s].kind == K_OBJ && slots[s].cx == cx && (slots[s].hp == p || slots[s].hp2 == p)) {
		if (!cx->destroying && !cx->dead && c && !is_stub(c->raw.ops[7]))
			((fin_fn) c->raw.ops[7])(cx, (void *) (intptr_t) (s << 3));
		slot_free(s);
	}
	return 0;
}

/* Pushes a new object of class c (a proxy for indexed classes) and returns its slot. */
static int new_object(js32cx *cx, duk_context *ctx, crec *c, duk_idx_t proto)
{
	int s = slot_new(cx, K_OBJ);
	if (proto != DUK_INVALID_INDEX)
		proto = duk_normalize_index(ctx, proto);
	duk_push_object(ctx);
	if (proto != DUK_INVALID_INDEX && duk_is_object(ctx, proto)) {
		duk_dup(ctx, proto);
		duk_set_prototype(ctx, -2);
	}
	duk_push_int(ctx, s);
	duk_put_prop_string(ctx, -2, HID_SLOT);
	duk_push_pointer(ctx, c);
	duk_put_prop_string(ctx, -2, HID_CLASS);
	slots[s].hp2 = duk_get_heapptr(ctx, -1);
	if (!is_stub(c->raw.ops[7])) {
		duk_push_c_function(ctx, fin_tramp, 2);
		duk_set_finalizer(ctx, -2);
		slots[s].fin = 1;
	}
	if (!is_stub(c->raw.ops[2]) || !is_stub(c->raw.ops[3])) {
		if (cx->handler == NULL) {
			duk_push_heap_stash(ctx);
			duk_push_object(ctx);
			duk_push_c_function(ctx, get_trap, 3);
			duk_put_prop_string(ctx, -2, "get");
			duk_push_c_function(ctx, set_trap, 4);
			duk_put_prop_string(ctx, -2, "set");
			cx->handler = duk_get_heapptr(ctx, -1);
			duk_put_prop_string(ctx, -2, "handler");
			duk_pop(ctx);
		}
		duk_push_heapptr(ctx, cx->handler);
		duk_push_proxy(ctx, 0);
	}
	slots[s].hp = duk_get_heapptr(ctx, -1);
	temp_add(cx, s);
	ref_on(cx, ctx, s);
	return s;
}

static int32_t *get_argv(js32cx *cx, duk_context *ctx, int argc, int32_t *buf)
{
	int i;
	int32_t *argv = argc <= 16 ? buf : (int32_t *) duk_push_fixed_buffer(ctx, sizeof(int32_t) * argc);
	for (i = 0; i < argc; i++)
		argv[i] = to_jsval(cx, ctx, i);
	return argv;
}

static duk_ret_t fn_tramp(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	int argc = duk_get_top(ctx), mark = cx->ntemps;
	native_fn op = (native_fn) current_ptr(ctx, HID_OP);
	int32_t buf[16], *argv, self, rval = JSVAL_VOID;
	if (cx->dead)
		return abort_script(cx, ctx);
	argv = get_argv(cx, ctx, argc, buf);
	self = this_handle(cx, ctx);
	if (!op(cx, (void *) (intptr_t) self, (uint32_t) argc, argv, &rval) || cx->dead || cx->abort)
		return abort_script(cx, ctx);
	push_jsval(cx, ctx, rval);
	release_to(cx, ctx, mark);
	return 1;
}

static duk_ret_t ctor_tramp(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	int argc = duk_get_top(ctx), mark = cx->ntemps, s;
	native_fn op = (native_fn) current_ptr(ctx, HID_OP);
	crec *c = (crec *) current_ptr(ctx, HID_CLASS);
	int32_t buf[16], *argv, rval = JSVAL_VOID;
	if (cx->dead)
		return abort_script(cx, ctx);
	argv = get_argv(cx, ctx, argc, buf);
	duk_push_current_function(ctx);
	duk_get_prop_string(ctx, -1, "prototype");
	s = new_object(cx, ctx, c, -1);
	if (!op(cx, (void *) (intptr_t) (s << 3), (uint32_t) argc, argv, &rval) || cx->dead || cx->abort)
		return abort_script(cx, ctx);
	if (rval != 0 && (rval & 7) == 0 && slot_of(rval, K_OBJ))
		push_jsval(cx, ctx, rval);
	else
		duk_dup(ctx, -1);
	release_to(cx, ctx, mark);
	return 1;
}

static duk_ret_t getter_tramp(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	int mark = cx->ntemps;
	prop_fn op = (prop_fn) current_ptr(ctx, HID_OP);
	int32_t vp = JSVAL_VOID, self = this_handle(cx, ctx);
	if (cx->dead || !op(cx, (void *) (intptr_t) self, (duk_get_current_magic(ctx) << 1) | 1, &vp) || cx->dead)
		return abort_script(cx, ctx);
	push_jsval(cx, ctx, vp);
	release_to(cx, ctx, mark);
	return 1;
}

static duk_ret_t setter_tramp(duk_context *ctx)
{
	js32cx *cx = get_cx(ctx);
	int mark = cx->ntemps;
	prop_fn op = (prop_fn) current_ptr(ctx, HID_OP);
	int32_t vp = to_jsval(cx, ctx, 0), self = this_handle(cx, ctx);
	if (cx->dead || !op(cx, (void *) (intptr_t) self, (duk_get_current_magic(ctx) << 1) | 1, &vp) || cx->dead)
		return abort_script(cx, ctx);
	release_to(cx, ctx, mark);
	return 0;
}

static duk_uint_t prop_flags(unsigned attrs)
{
	duk_uint_t f = DUK_DEFPROP_HAVE_ENUMERABLE | DUK_DEFPROP_HAVE_CONFIGURABLE | DUK_DEFPROP_FORCE;
	if (attrs & 1)
		f |= DUK_DEFPROP_ENUMERABLE;
	if (!(attrs & 4))
		f |= DUK_DEFPROP_CONFIGURABLE;
	return f;
}

static void push_native(duk_context *ctx, duk_c_function fn, duk_idx_t nargs, void *op, int magic)
{
	duk_push_c_function(ctx, fn, nargs);
	duk_push_pointer(ctx, op);
	duk_put_prop_string(ctx, -2, HID_OP);
	duk_set_magic(ctx, -1, magic);
}

static void define_props(duk_context *ctx, duk_idx_t idx, const js32_pspec *ps)
{
	for (; ps && ps->name; ps++) {
		duk_push_string(ctx, ps->name);
		if (ps->getter)
			push_native(ctx, getter_tramp, 0, ps->getter, ps->tinyid);
		else
			duk_push_undefined(ctx);
		if (ps->setter && !(ps->flags & 2))
			push_native(ctx, setter_tramp, 1, ps->setter, ps->tinyid);
		else
			duk_push_undefined(ctx);
		duk_def_prop(ctx, idx, prop_flags(ps->flags) | DUK_DEFPROP_HAVE_GETTER | DUK_DEFPROP_HAVE_SETTER);
	}
}

static void define_funcs(duk_context *ctx, duk_idx_t idx, const js32_fspec *fs)
{
	for (; fs && fs->name; fs++) {
		duk_push_string(ctx, fs->name);
		push_native(ctx, fn_tramp, DUK_VARARGS, fs->call, 0);
		duk_def_prop(ctx, idx, prop_flags(fs->flags) | DUK_DEFPROP_HAVE_VALUE | DUK_DEFPROP_HAVE_WRITABLE |
			((fs->flags & 2) ? 0 : DUK_DEFPROP_WRITABLE));
	}
}

/* Pushes the object of handle h, or the global object. */
static duk_idx_t push_obj(js32cx *cx, duk_context *ctx, void *h)
{
	slot_t *e = slot_of((int32_t) (intptr_t) h, K_OBJ);
	if (e && e->cx == cx)
		duk_push_heapptr(ctx, e->hp);
	else
		duk_push_global_object(ctx);
	return duk_get_top_index(ctx);
}

static void make_perm(js32cx *cx, duk_context *ctx, int s)
{
	slots[s].perm = 1;
	ref_on(cx, ctx, s);
}

/* Hands the error at the top of the stack to the reporter, unless the script was aborted. */
static void report(js32cx *cx, duk_context *ctx)
{
	js32_report r;
	duk_idx_t e = duk_get_top_index(ctx);
	const char *msg;
	if (cx->abort || cx->dead || cx->reporter == NULL)
		return;
	memset(&r, 0, sizeof(r));
	if (duk_is_object(ctx, e)) {
		duk_get_prop_string(ctx, e, "fileName");
		r.filename = duk_get_string(ctx, -1);
		duk_get_prop_string(ctx, e, "lineNumber");
		r.lineno = duk_get_uint(ctx, -1);
	}
	duk_dup(ctx, e);
	msg = duk_safe_to_string(ctx, -1);
	cx->reporter(cx, msg, &r);
	duk_set_top(ctx, e + 1);
}

/* ---- entry points ---- */

typedef struct { js32cx *cx; void *obj, *out; const void *clasp, *p1, *p2, *p3, *p4; const char *s1, *s2;
	uint32_t n, argc; const int32_t *argv; int32_t *rval; native_fn ctor; } args_t;

static int run(js32cx *cx, duk_safe_call_function fn, args_t *a)
{
	duk_context *ctx;
	int ok;
	if (!live(cx))
		return 0;
	ctx = cx->ctx;
	a->cx = cx;
	if (cx->depth++ == 0) {
		cx->ticks = 0;
		cx->abort = 0;
	}
	ok = duk_safe_call(ctx, fn, a, 0, 1) == DUK_EXEC_SUCCESS && duk_to_boolean(ctx, -1);
	duk_pop(ctx);
	if (--cx->depth == 0) {
		cx->abort = 0;
		if (cx->dead)
			JS_DestroyContext(cx);
	}
	return ok;
}

API void *JS_Init(uint32_t maxbytes)
{
	uint32_t *rt = malloc(sizeof(uint32_t));
	*rt = maxbytes;
	return rt;
}

API void JS_Finish(void *rt)
{
	free(rt);
}

static void fatal(void *udata, const char *msg)
{
	fprintf(stderr, "js32: fatal: %s\n", msg ? msg : "");
	abort();
}

static duk_ret_t new_context_body(duk_context *ctx, void *udata)
{
	js32cx *cx = ((args_t *) udata)->cx;
	duk_push_heap_stash(ctx);
	duk_push_object(ctx);
	cx->refs = duk_get_heapptr(ctx, -1);
	duk_put_prop_string(ctx, -2, "refs");
	duk_push_true(ctx);
	return 1;
}

API void *JS_NewContext(void *rt, int chunk)
{
	args_t a = { 0 };
	js32cx *cx = calloc(1, sizeof(js32cx));
	cx->ctx = duk_create_heap(NULL, NULL, NULL, cx, fatal);
	cx->next = contexts;
	contexts = cx;
	run(cx, new_context_body, &a);
	return cx;
}

API void JS_DestroyContext(js32cx *cx)
{
	js32cx **pc;
	crec *c;
	int s;
	for (pc = &contexts; *pc && *pc != cx; pc = &(*pc)->next);
	if (*pc == NULL || cx->destroying)
		return;
	if (cx->depth > 0) {
		cx->dead = 1;
		return;
	}
	cx->destroying = 1;
	duk_destroy_heap(cx->ctx);
	for (s = 1; s < nslots; s++)
		if (slots[s].kind != K_FREE && slots[s].cx == cx)
			slot_free(s);
	while ((c = cx->classes)) {
		cx->classes = c->next;
		free(c->name);
		free(c);
	}
	*pc = cx->next;
	free(cx->temps);
	free(cx);
}

API void *JS_SetErrorReporter(js32cx *cx, void *er)
{
	void *old;
	if (!live(cx))
		return NULL;
	old = (void *) cx->reporter;
	cx->reporter = (reporter_fn) er;
	return old;
}

API void JS_SetOperationCallback(js32cx *cx, void *cb, uint32_t limit)
{
	if (!live(cx))
		return;
	cx->opcb = (opcb_fn) cb;
	cx->oplimit = limit;
}

static duk_ret_t init_std_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	slot_t *e = slot_of((int32_t) (intptr_t) a->obj, K_OBJ);
	if (e == NULL || e->cx != a->cx)
		return 0;
	duk_eval_string(ctx, "(function (o, g) { var n = Object.getOwnPropertyNames(g);"
		" for (var i = 0; i < n.length; i++) Object.defineProperty(o, n[i], Object.getOwnPropertyDescriptor(g, n[i]));"
		" if ('globalThis' in g) Object.defineProperty(o, 'globalThis', { value: o, writable: true, configurable: true }); })");
	duk_push_heapptr(ctx, e->hp);
	duk_push_global_object(ctx);
	duk_call(ctx, 2);
	duk_push_heapptr(ctx, e->hp);
	duk_set_global_object(ctx);
	make_perm(a->cx, ctx, (int) (e - slots));
	a->cx->global = (int32_t) (intptr_t) a->obj;
	duk_push_true(ctx);
	return 1;
}

API int JS_InitStandardClasses(js32cx *cx, void *obj)
{
	args_t a = { 0 };
	a.obj = obj;
	return run(cx, init_std_body, &a);
}

static duk_ret_t new_object_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	duk_idx_t proto = DUK_INVALID_INDEX;
	if (slot_of((int32_t) (intptr_t) a->p1, K_OBJ))
		proto = push_obj(a->cx, ctx, (void *) a->p1);
	a->out = (void *) (intptr_t) (new_object(a->cx, ctx, class_of(a->cx, a->clasp), proto) << 3);
	duk_push_true(ctx);
	return 1;
}

API void *JS_NewObject(js32cx *cx, const void *clasp, void *proto, void *parent)
{
	args_t a = { 0 };
	a.clasp = clasp;
	a.p1 = proto;
	return run(cx, new_object_body, &a) ? a.out : NULL;
}

static duk_ret_t define_object_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	duk_idx_t parent = push_obj(a->cx, ctx, a->obj);
	int s = new_object(a->cx, ctx, class_of(a->cx, a->clasp), DUK_INVALID_INDEX);
	make_perm(a->cx, ctx, s);
	duk_push_string(ctx, a->s1);
	duk_dup(ctx, -2);
	duk_def_prop(ctx, parent, prop_flags(a->n) | DUK_DEFPROP_HAVE_VALUE | DUK_DEFPROP_HAVE_WRITABLE |
		((a->n & 2) ? 0 : DUK_DEFPROP_WRITABLE));
	a->out = (void *) (intptr_t) (s << 3);
	duk_push_true(ctx);
	return 1;
}

API void *JS_DefineObject(js32cx *cx, void *obj, const char *name, const void *clasp, void *proto, uint32_t attrs)
{
	args_t a = { 0 };
	a.obj = obj;
	a.s1 = name;
	a.clasp = clasp;
	a.n = attrs;
	return run(cx, define_object_body, &a) ? a.out : NULL;
}

static duk_ret_t init_class_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	crec *c = class_of(a->cx, a->clasp);
	duk_idx_t parent = push_obj(a->cx, ctx, a->obj), proto, ctor;
	int s = slot_new(a->cx, K_OBJ);
	duk_push_object(ctx);
	proto = duk_get_top_index(ctx);
	duk_push_int(ctx, s);
	duk_put_prop_string(ctx, proto, HID_SLOT);
	slots[s].hp = slots[s].hp2 = duk_get_heapptr(ctx, proto);
	make_perm(a->cx, ctx, s);
	push_native(ctx, ctor_tramp, DUK_VARARGS, (void *) a->ctor, 0);
	ctor = duk_get_top_index(ctx);
	duk_push_pointer(ctx, c);
	duk_put_prop_string(ctx, ctor, HID_CLASS);
	duk_push_string(ctx, "prototype");
	duk_dup(ctx, proto);
	duk_def_prop(ctx, ctor, DUK_DEFPROP_HAVE_VALUE | DUK_DEFPROP_HAVE_WRITABLE | DUK_DEFPROP_HAVE_ENUMERABLE |
		DUK_DEFPROP_HAVE_CONFIGURABLE | DUK_DEFPROP_FORCE);
	duk_push_string(ctx, "constructor");
	duk_dup(ctx, ctor);
	duk_def_prop(ctx, proto, DUK_DEFPROP_HAVE_VALUE | DUK_DEFPROP_SET_WRITABLE | DUK_DEFPROP_CLEAR_ENUMERABLE |
		DUK_DEFPROP_SET_CONFIGURABLE | DUK_DEFPROP_FORCE);
	define_props(ctx, proto, a->p1);
	define_funcs(ctx, proto, a->p2);
	define_props(ctx, ctor, a->p3);
	define_funcs(ctx, ctor, a->p4);
	duk_push_string(ctx, c->name);
	duk_dup(ctx, ctor);
	duk_def_prop(ctx, parent, DUK_DEFPROP_HAVE_VALUE | DUK_DEFPROP_SET_WRITABLE | DUK_DEFPROP_CLEAR_ENUMERABLE |
		DUK_DEFPROP_SET_CONFIGURABLE | DUK_DEFPROP_FORCE);
	a->out = (void *) (intptr_t) (s << 3);
	duk_push_true(ctx);
	return 1;
}

API void *JS_InitClass(js32cx *cx, void *obj, void *parent_proto, const void *clasp, native_fn ctor, uint32_t nargs,
	const js32_pspec *ps, const js32_fspec *fs, const js32_pspec *static_ps, const js32_fspec *static_fs)
{
	args_t a = { 0 };
	a.obj = obj;
	a.clasp = clasp;
	a.ctor = ctor;
	a.p1 = ps;
	a.p2 = fs;
	a.p3 = static_ps;
	a.p4 = static_fs;
	return run(cx, init_class_body, &a) ? a.out : NULL;
}

static duk_ret_t define_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	duk_idx_t obj = push_obj(a->cx, ctx, a->obj);
	if (a->p1)
		define_props(ctx, obj, a->p1);
	if (a->p2)
		define_funcs(ctx, obj, a->p2);
	duk_push_true(ctx);
	return 1;
}

API int JS_DefineProperties(js32cx *cx, void *obj, const js32_pspec *ps)
{
	args_t a = { 0 };
	a.obj = obj;
	a.p1 = ps;
	return run(cx, define_body, &a);
}

API int JS_DefineFunctions(js32cx *cx, void *obj, const js32_fspec *fs)
{
	args_t a = { 0 };
	a.obj = obj;
	a.p2 = fs;
	return run(cx, define_body, &a);
}

/* Pushes the source with lineno - 1 newlines before it, since Duktape has no start line. */
static void push_source(duk_context *ctx, const char *src, uint32_t lineno)
{
	uint32_t i;
	duk_push_string(ctx, "");
	for (i = 1; i < lineno && i < 100000; i++) {
		duk_push_string(ctx, "\n");
		duk_concat(ctx, 2);
	}
	duk_push_string(ctx, src ? src : "");
	duk_concat(ctx, 2);
}

static duk_ret_t evaluate_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	if (a->cx->depth == 1)
		flush(a->cx, ctx, a->obj, NULL, 0);
	push_source(ctx, a->s1, a->n);
	duk_push_string(ctx, a->s2 ? a->s2 : "");
	if (duk_pcompile(ctx, 0) != 0 || duk_pcall(ctx, 0) != 0) {
		report(a->cx, ctx);
		duk_push_false(ctx);
		return 1;
	}
	if (a->rval)
		*a->rval = to_jsval(a->cx, ctx, -1);
	duk_push_true(ctx);
	return 1;
}

API int JS_EvaluateScript(js32cx *cx, void *obj, const char *bytes, uint32_t length, const char *filename,
	uint32_t lineno, int32_t *rval)
{
	args_t a = { 0 };
	a.obj = obj;
	a.s1 = bytes;
	a.s2 = filename;
	a.n = lineno;
	a.rval = rval;
	return run(cx, evaluate_body, &a);
}

static duk_ret_t compile_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	int s;
	push_source(ctx, a->s1, a->n);
	duk_push_string(ctx, a->s2 ? a->s2 : "");
	if (duk_pcompile(ctx, 0) != 0) {
		report(a->cx, ctx);
		duk_push_false(ctx);
		return 1;
	}
	s = slot_new(a->cx, K_OBJ);
	slots[s].hp = slots[s].hp2 = duk_get_heapptr(ctx, -1);
	make_perm(a->cx, ctx, s);
	a->out = (void *) (intptr_t) (s << 3);
	duk_push_true(ctx);
	return 1;
}

API void *JS_CompileScript(js32cx *cx, void *obj, const char *bytes, int length, const char *filename, uint32_t lineno)
{
	args_t a = { 0 };
	a.s1 = bytes;
	a.s2 = filename;
	a.n = lineno;
	return run(cx, compile_body, &a) ? a.out : NULL;
}

static duk_ret_t destroy_script_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	slot_t *e = slot_of((int32_t) (intptr_t) a->obj, K_OBJ);
	if (e && e->cx == a->cx) {
		e->perm = 0;
		relax(a->cx, ctx, (int) (e - slots));
	}
	duk_push_true(ctx);
	return 1;
}

API void JS_DestroyScript(js32cx *cx, void *script)
{
	args_t a = { 0 };
	a.obj = script;
	run(cx, destroy_script_body, &a);
}

static duk_ret_t call_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	uint32_t i;
	duk_idx_t obj;
	if (a->cx->depth == 1)
		flush(a->cx, ctx, a->obj, a->argv, (int) a->argc);
	obj = push_obj(a->cx, ctx, a->obj);
	duk_get_prop_string(ctx, obj, a->s1);
	if (!duk_is_callable(ctx, -1)) {
		duk_push_sprintf(ctx, "TypeError: %s is not a function", a->s1);
		report(a->cx, ctx);
		duk_push_false(ctx);
		return 1;
	}
	duk_dup(ctx, obj);
	for (i = 0; i < a->argc; i++)
		push_jsval(a->cx, ctx, a->argv[i]);
	if (duk_pcall_method(ctx, (duk_idx_t) a->argc) != 0) {
		report(a->cx, ctx);
		duk_push_false(ctx);
		return 1;
	}
	if (a->rval)
		*a->rval = to_jsval(a->cx, ctx, -1);
	duk_push_true(ctx);
	return 1;
}

API int JS_CallFunctionName(js32cx *cx, void *obj, const char *name, uint32_t argc, const int32_t *argv, int32_t *rval)
{
	args_t a = { 0 };
	a.obj = obj;
	a.s1 = name;
	a.argc = argv ? argc : 0;
	a.argv = argv;
	a.rval = rval;
	return run(cx, call_body, &a);
}

static duk_ret_t gc_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	if (a->cx->depth == 1)
		flush(a->cx, ctx, NULL, NULL, 0);
	duk_gc(ctx, 0);
	duk_gc(ctx, 0);
	duk_push_true(ctx);
	return 1;
}

API void JS_GC(js32cx *cx)
{
	args_t a = { 0 };
	run(cx, gc_body, &a);
}

static duk_ret_t lock_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	slot_t *e = slot_of((int32_t) (intptr_t) a->obj, K_OBJ);
	if (e == NULL || e->cx != a->cx)
		return 0;
	e->lock++;
	ref_on(a->cx, ctx, (int) (e - slots));
	duk_push_true(ctx);
	return 1;
}

API int JS_LockGCThing(js32cx *cx, void *thing)
{
	args_t a = { 0 };
	a.obj = thing;
	return run(cx, lock_body, &a);
}

/* The reference goes at the next flush, so no finalizer runs inside this call. */
API int JS_UnlockGCThing(js32cx *cx, void *thing)
{
	slot_t *e = slot_of((int32_t) (intptr_t) thing, K_OBJ);
	if (!live(cx) || e == NULL || e->cx != cx || e->lock <= 0)
		return 1;
	if (--e->lock == 0)
		temp_add(cx, (int) (e - slots));
	return 1;
}

API void *JS_NewStringCopyZ(js32cx *cx, const char *s)
{
	return (void *) (intptr_t) new_string(cx, s ? s : "", s ? strlen(s) : 0);
}

API const char *JS_GetStringBytes(void *str)
{
	slot_t *e = slot_of((int32_t) (intptr_t) str, K_STR);
	return e ? e->str : "";
}

static duk_ret_t to_string_body(duk_context *ctx, void *udata)
{
	args_t *a = udata;
	duk_size_t len;
	const char *str;
	push_jsval(a->cx, ctx, a->argv[0]);
	str = duk_safe_to_lstring(ctx, -1, &len);
	a->out = (void *) (intptr_t) new_string(a->cx, str, len);
	duk_push_true(ctx);
	return 1;
}

API void *JS_ValueToString(js32cx *cx, int32_t v)
{
	args_t a = { 0 };
	a.argv = &v;
	return run(cx, to_string_body, &a) ? a.out : NULL;
}

API int JS_NewNumberValue(js32cx *cx, double d, int32_t *rval)
{
	*rval = new_double(cx, d);
	return 1;
}

API int JS_ValueToNumber(js32cx *cx, int32_t v, double *dp)
{
	slot_t *e;
	if (v & 1)
		*dp = v == JSVAL_VOID ? NAN : (double) (v >> 1);
	else if ((v & 7) == 2 && (e = slot_of(v & ~7, K_DBL)))
		*dp = e->d;
	else
		*dp = NAN;
	return 1;
}
