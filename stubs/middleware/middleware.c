/*
 * Stand-in for the eToken and Net iD card middlewares (eToken.dll, iidp11.dll) and their cards,
 * which can't be had here. It is a PKCS#11 module that forwards every call to SoftHSM and adds
 * only what the Tokens library calls and SoftHSM lacks:
 *  - slots with an initialized token report the PC/SC reader STANDIN_READER as description (with
 *    CKF_HW_SLOT) and STANDIN_SERIAL as token serial, so they show as one card in that reader;
 *  - vendor roles ETCKU_ROLE_3 (signature PIN, logged in as the user) and ETCKU_ROLE_4 (its PUK,
 *    logged in as the SO), each with a retry counter of its own;
 *  - ETC_InitPIN and C_UnblockPIN;
 *  - the HW feature object (ETCKH_TOKEN_OBJECT) holding those counters;
 *  - shadow private keys (ETCKO_SHADOW_PRIVATE_KEY) found as the private keys;
 *  - ETCKA_CONTAINER_INDEX, kept here for the key pairs generated with it;
 *  - the context-specific login for CKA_ALWAYS_AUTHENTICATE keys, with the last PIN given.
 * STANDIN_PKCS11 sets the SoftHSM library (default /usr/lib/softhsm/libsofthsm2.so).
 * Counters and containers live in this process only. Built as libeToken.so and libiidp11.so.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <p11-kit/pkcs11.h>

#define ETCKO_SHADOW_PRIVATE_KEY 0x80005001UL
#define ETCKA_CONTAINER_INDEX 0x80001229UL
#define ETCKU_ROLE_3 0x80000002UL
#define ETCKU_ROLE_4 0x80000003UL
#define ETCKH_TOKEN_OBJECT 0x80005002UL
#define ETCKA_RETRY_IMPORT_PIN 0x80001152UL
#define ETCKA_RETRY_IMPORT_PIN_MAX 0x80001153UL
#define ETCKA_RETRY_PUK 0x80001154UL
#define HW_FEATURE_HANDLE 0x7FFF0001UL
#define MAX_PUK_RETRIES 10
#define MAX_ENTRIES 64
#define MAX_FOUND 256

static CK_FUNCTION_LIST_PTR real;
static CK_FUNCTION_LIST functions;

/* Per slot: signature PIN and PUK counters, and the last PIN given for the context login. */
static struct slot_state {
	int used;
	CK_SLOT_ID slot;
	CK_ULONG pin_max, pin_left, puk_left;
	CK_BYTE pin[64];
	CK_ULONG pin_len;
} slots[MAX_ENTRIES];

/* Container index of each generated key pair, by CKA_ID. */
static struct container {
	CK_BYTE id[64];
	CK_ULONG id_len, index;
} containers[MAX_ENTRIES];
static int container_count;

/* Searches answered here: the results, read out by C_FindObjects. */
static struct search {
	int used;
	CK_SESSION_HANDLE session;
	CK_OBJECT_HANDLE found[MAX_FOUND];
	CK_ULONG count, next;
} searches[MAX_ENTRIES];

static struct slot_state *slot_of(CK_SESSION_HANDLE session)
{
	CK_SESSION_INFO info;
	int i, free_entry = -1;
	if (real->C_GetSessionInfo(session, &info) != CKR_OK) return NULL;
	for (i = 0; i < MAX_ENTRIES; i++) {
		if (slots[i].used && slots[i].slot == info.slotID) return &slots[i];
		if (!slots[i].used && free_entry < 0) free_entry = i;
	}
	if (free_entry < 0) return NULL;
	memset(&slots[free_entry], 0, sizeof(slots[free_entry]));
	slots[free_entry].used = 1;
	slots[free_entry].slot = info.slotID;
	slots[free_entry].pin_max = slots[free_entry].pin_left = 3;
	slots[free_entry].puk_left = MAX_PUK_RETRIES;
	return &slots[free_entry];
}

static void pad(CK_UTF8CHAR *field, size_t size, const char *text)
{
	size_t length = strlen(text);
	memset(field, ' ', size);
	memcpy(field, text, length < size ? length : size);
}

static int token_initialized(CK_SLOT_ID slot)
{
	CK_TOKEN_INFO info;
	return real->C_GetTokenInfo(slot, &info) == CKR_OK && (info.flags & CKF_TOKEN_INITIALIZED);
}

static CK_RV GetSlotInfo(CK_SLOT_ID slot, CK_SLOT_INFO_PTR info)
{
	CK_RV rv = real->C_GetSlotInfo(slot, info);
	const char *reader = getenv("STANDIN_READER");
	if (rv == CKR_OK && reader && token_initialized(slot)) {
		pad(info->slotDescription, sizeof(info->slotDescription), reader);
		info->flags |= CKF_HW_SLOT;
	}
	return rv;
}

static CK_RV GetTokenInfo(CK_SLOT_ID slot, CK_TOKEN_INFO_PTR info)
{
	CK_RV rv = real->C_GetTokenInfo(slot, info);
	const char *serial = getenv("STANDIN_SERIAL");
	if (rv == CKR_OK && serial && (info->flags & CKF_TOKEN_INITIALIZED))
		pad(info->serialNumber, sizeof(info->serialNumber), serial);
	return rv;
}

static void remember_pin(struct slot_state *state, CK_UTF8CHAR_PTR pin, CK_ULONG length)
{
	if (!state || length > sizeof(state->pin)) return;
	memcpy(state->pin, pin, length);
	state->pin_len = length;
}

/* A login counted here: locked at zero without trying, a wrong one counts down, a right one refills. */
static CK_RV counted_login(CK_SESSION_HANDLE session, CK_USER_TYPE as, CK_UTF8CHAR_PTR pin, CK_ULONG length, CK_ULONG *left, CK_ULONG max)
{
	CK_RV rv;
	if (*left == 0) return CKR_PIN_LOCKED;
	rv = real->C_Login(session, as, pin, length);
	if (rv == CKR_PIN_INCORRECT) (*left)--;
	else if (rv == CKR_OK) *left = max;
	return rv;
}

static CK_RV Login(CK_SESSION_HANDLE session, CK_USER_TYPE user, CK_UTF8CHAR_PTR pin, CK_ULONG length)
{
	struct slot_state *state = slot_of(session);
	CK_RV rv;
	if (!state) return CKR_SESSION_HANDLE_INVALID;
	if (user == ETCKU_ROLE_4) return counted_login(session, CKU_SO, pin, length, &state->puk_left, MAX_PUK_RETRIES);
	if (user == ETCKU_ROLE_3) rv = counted_login(session, CKU_USER, pin, length, &state->pin_left, state->pin_max);
	else rv = real->C_Login(session, user, pin, length);
	if (rv == CKR_OK && user != CKU_SO) remember_pin(state, pin, length);
	return rv;
}

CK_RV ETC_InitPIN(CK_SESSION_HANDLE session, CK_UTF8CHAR_PTR pin, CK_ULONG length, CK_ULONG retries, int to_be_changed)
{
	struct slot_state *state = slot_of(session);
	CK_RV rv = real->C_InitPIN(session, pin, length);
	(void)to_be_changed;
	if (rv == CKR_OK && state) state->pin_max = state->pin_left = retries;
	return rv;
}

CK_RV C_UnblockPIN(CK_SESSION_HANDLE session, CK_UTF8CHAR_PTR pin, unsigned int pin_length, CK_UTF8CHAR_PTR puk, unsigned int puk_length)
{
	CK_RV rv = real->C_Login(session, CKU_SO, puk, puk_length);
	if (rv != CKR_OK) return rv;
	rv = real->C_InitPIN(session, pin, pin_length);
	real->C_Logout(session);
	return rv;
}

static CK_ATTRIBUTE_PTR find_attribute(CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_ATTRIBUTE_TYPE type)
{
	CK_ULONG i;
	for (i = 0; i < count; i++)
		if (template[i].type == type) return &template[i];
	return NULL;
}

static CK_ULONG ulong_value(CK_ATTRIBUTE_PTR attribute)
{
	return attribute->ulValueLen == sizeof(CK_ULONG) ? *(CK_ULONG *)attribute->pValue : (CK_ULONG)-1;
}

static CK_ULONG container_of(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE object)
{
	CK_BYTE id[64];
	CK_ATTRIBUTE attribute = { CKA_ID, id, sizeof(id) };
	int i;
	if (real->C_GetAttributeValue(session, object, &attribute, 1) != CKR_OK) return (CK_ULONG)-1;
	for (i = 0; i < container_count; i++)
		if (containers[i].id_len == attribute.ulValueLen && !memcmp(containers[i].id, id, attribute.ulValueLen))
			return containers[i].index;
	return (CK_ULONG)-1;
}

/* Copies a template without the vendor attributes SoftHSM refuses; a shadow key class becomes
 * the private key class. */
static CK_ULONG strip(CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_ATTRIBUTE_PTR out, CK_OBJECT_CLASS *private_class)
{
	CK_ULONG i, n = 0;
	for (i = 0; i < count && n < 32; i++) {
		if (template[i].type == ETCKA_CONTAINER_INDEX) continue;
		out[n] = template[i];
		if (template[i].type == CKA_CLASS && ulong_value(&template[i]) == ETCKO_SHADOW_PRIVATE_KEY) {
			out[n].pValue = private_class;
			out[n].ulValueLen = sizeof(*private_class);
		}
		n++;
	}
	return n;
}

static struct search *search_of(CK_SESSION_HANDLE session)
{
	int i;
	for (i = 0; i < MAX_ENTRIES; i++)
		if (searches[i].used && searches[i].session == session) return &searches[i];
	return NULL;
}

static CK_RV FindObjectsInit(CK_SESSION_HANDLE session, CK_ATTRIBUTE_PTR template, CK_ULONG count)
{
	CK_ATTRIBUTE_PTR class = find_attribute(template, count, CKA_CLASS);
	CK_ATTRIBUTE_PTR hw_type = find_attribute(template, count, CKA_HW_FEATURE_TYPE);
	CK_ATTRIBUTE_PTR container = find_attribute(template, count, ETCKA_CONTAINER_INDEX);
	CK_OBJECT_CLASS private_class = CKO_PRIVATE_KEY;
	CK_ATTRIBUTE stripped[32];
	CK_OBJECT_HANDLE found[MAX_FOUND];
	CK_ULONG n, found_count = 0, i;
	struct search *search;
	CK_RV rv;
	int shadow = class && ulong_value(class) == ETCKO_SHADOW_PRIVATE_KEY;
	int hw = class && ulong_value(class) == CKO_HW_FEATURE && hw_type && ulong_value(hw_type) == ETCKH_TOKEN_OBJECT;

	if (!shadow && !hw && !container) return real->C_FindObjectsInit(session, template, count);
	for (i = 0; i < MAX_ENTRIES && searches[i].used; i++);
	if (i == MAX_ENTRIES || search_of(session)) return CKR_OPERATION_ACTIVE;
	search = &searches[i];
	memset(search, 0, sizeof(*search));
	if (hw) {
		search->found[search->count++] = HW_FEATURE_HANDLE;
	} else {
		n = strip(template, count, stripped, &private_class);
		if ((rv = real->C_FindObjectsInit(session, stripped, n)) != CKR_OK) return rv;
		rv = real->C_FindObjects(session, found, MAX_FOUND, &found_count);
		real->C_FindObjectsFinal(session);
		if (rv != CKR_OK) return rv;
		for (i = 0; i < found_count; i++)
			if (!container || container_of(session, found[i]) == ulong_value(container))
				search->found[search->count++] = found[i];
	}
	search->used = 1;
	search->session = session;
	return CKR_OK;
}

static CK_RV FindObjects(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE_PTR objects, CK_ULONG max, CK_ULONG_PTR count)
{
	struct search *search = search_of(session);
	if (!search) return real->C_FindObjects(session, objects, max, count);
	for (*count = 0; *count < max && search->next < search->count; (*count)++)
		objects[*count] = search->found[search->next++];
	return CKR_OK;
}

static CK_RV FindObjectsFinal(CK_SESSION_HANDLE session)
{
	struct search *search = search_of(session);
	if (!search) return real->C_FindObjectsFinal(session);
	search->used = 0;
	return CKR_OK;
}

static CK_RV GetAttributeValue(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE object, CK_ATTRIBUTE_PTR template, CK_ULONG count)
{
	struct slot_state *state;
	CK_RV rv = CKR_OK;
	CK_ULONG i, value;
	if (object != HW_FEATURE_HANDLE) return real->C_GetAttributeValue(session, object, template, count);
	if (!(state = slot_of(session))) return CKR_SESSION_HANDLE_INVALID;
	for (i = 0; i < count; i++) {
		switch (template[i].type) {
		case CKA_CLASS: value = CKO_HW_FEATURE; break;
		case CKA_HW_FEATURE_TYPE: value = ETCKH_TOKEN_OBJECT; break;
		case ETCKA_RETRY_IMPORT_PIN: value = state->pin_left; break;
		case ETCKA_RETRY_IMPORT_PIN_MAX: value = state->pin_max; break;
		case ETCKA_RETRY_PUK: value = state->puk_left; break;
		default:
			template[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
			rv = CKR_ATTRIBUTE_TYPE_INVALID;
			continue;
		}
		if (template[i].pValue && template[i].ulValueLen < sizeof(CK_ULONG)) {
			template[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
			rv = CKR_BUFFER_TOO_SMALL;
			continue;
		}
		if (template[i].pValue) memcpy(template[i].pValue, &value, sizeof(value));
		template[i].ulValueLen = sizeof(value);
	}
	return rv;
}

static CK_RV GenerateKeyPair(CK_SESSION_HANDLE session, CK_MECHANISM_PTR mechanism,
	CK_ATTRIBUTE_PTR public_template, CK_ULONG public_count, CK_ATTRIBUTE_PTR private_template, CK_ULONG private_count,
	CK_OBJECT_HANDLE_PTR public_key, CK_OBJECT_HANDLE_PTR private_key)
{
	CK_ATTRIBUTE public_stripped[32], private_stripped[32];
	CK_OBJECT_CLASS private_class = CKO_PRIVATE_KEY;
	CK_ATTRIBUTE_PTR container = find_attribute(private_template, private_count, ETCKA_CONTAINER_INDEX);
	CK_ATTRIBUTE_PTR id = find_attribute(private_template, private_count, CKA_ID);
	CK_RV rv = real->C_GenerateKeyPair(session, mechanism,
		public_stripped, strip(public_template, public_count, public_stripped, &private_class),
		private_stripped, strip(private_template, private_count, private_stripped, &private_class),
		public_key, private_key);
	if (rv == CKR_OK && container && id && id->ulValueLen <= 64 && container_count < MAX_ENTRIES) {
		memcpy(containers[container_count].id, id->pValue, id->ulValueLen);
		containers[container_count].id_len = id->ulValueLen;
		containers[container_count].index = ulong_value(container);
		container_count++;
	}
	return rv;
}

/* Like the real middleware, log in for a CKA_ALWAYS_AUTHENTICATE key with the last PIN given. */
static CK_RV context_login(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE key, CK_RV rv)
{
	CK_BBOOL always = CK_FALSE;
	CK_ATTRIBUTE attribute = { CKA_ALWAYS_AUTHENTICATE, &always, sizeof(always) };
	struct slot_state *state = slot_of(session);
	if (rv != CKR_OK || !state || !state->pin_len) return rv;
	if (real->C_GetAttributeValue(session, key, &attribute, 1) == CKR_OK && always)
		return real->C_Login(session, CKU_CONTEXT_SPECIFIC, state->pin, state->pin_len);
	return rv;
}

static CK_RV SignInit(CK_SESSION_HANDLE session, CK_MECHANISM_PTR mechanism, CK_OBJECT_HANDLE key)
{
	return context_login(session, key, real->C_SignInit(session, mechanism, key));
}

static CK_RV DecryptInit(CK_SESSION_HANDLE session, CK_MECHANISM_PTR mechanism, CK_OBJECT_HANDLE key)
{
	return context_login(session, key, real->C_DecryptInit(session, mechanism, key));
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
	const char *path = getenv("STANDIN_PKCS11");
	void *library;
	CK_RV (*get_function_list)(CK_FUNCTION_LIST_PTR_PTR);
	CK_RV rv;
	if (!real) {
		library = dlopen(path ? path : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL);
		if (!library) return CKR_GENERAL_ERROR;
		get_function_list = (CK_RV (*)(CK_FUNCTION_LIST_PTR_PTR))dlsym(library, "C_GetFunctionList");
		if (!get_function_list || (rv = get_function_list(&real)) != CKR_OK) return CKR_GENERAL_ERROR;
		functions = *real;
		functions.C_GetSlotInfo = GetSlotInfo;
		functions.C_GetTokenInfo = GetTokenInfo;
		functions.C_Login = Login;
		functions.C_FindObjectsInit = FindObjectsInit;
		functions.C_FindObjects = FindObjects;
		functions.C_FindObjectsFinal = FindObjectsFinal;
		functions.C_GetAttributeValue = GetAttributeValue;
		functions.C_GenerateKeyPair = GenerateKeyPair;
		functions.C_SignInit = SignInit;
		functions.C_DecryptInit = DecryptInit;
	}
	*list = &functions;
	return CKR_OK;
}
