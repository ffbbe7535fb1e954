/*
 * Stand-in for Windows Installer's msi.dll, for machines without Windows Installer.
 * It exports the entry points that Solnelio.IDSMsi.Msidb declares and does their work
 * over Debian's libmsi, which reads real .msi databases and runs their SQL.
 * Strings cross as UTF-16, as they do to the W entry points on Windows.
 */
#include <stdint.h>
#include <string.h>
#include <libmsi.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint32_t MSIHANDLE;
typedef uint32_t UINT;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPEN_FAILED 110
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619

static GPtrArray *handles;

static MSIHANDLE new_handle(gpointer object)
{
	if (handles == NULL)
	{
		handles = g_ptr_array_new();
	}
	g_ptr_array_add(handles, object);
	return handles->len;
}

static gpointer get_handle(MSIHANDLE handle, GType type)
{
	gpointer object;
	if (handles == NULL || handle == 0 || handle > handles->len)
	{
		return NULL;
	}
	object = g_ptr_array_index(handles, handle - 1);
	return object != NULL && G_TYPE_CHECK_INSTANCE_TYPE(object, type) ? object : NULL;
}

/* Copies value into a caller's buffer of *pcch characters, with Win32's rules. */
static UINT copy_out(const gchar *value, gunichar2 *buffer, uint32_t *pcch)
{
	glong length = 0;
	gunichar2 *wide = g_utf8_to_utf16(value != NULL ? value : "", -1, NULL, &length, NULL);
	UINT result = ERROR_SUCCESS;
	if (pcch == NULL)
	{
		g_free(wide);
		return ERROR_INVALID_PARAMETER;
	}
	if (buffer != NULL && *pcch > 0)
	{
		glong count = length < (glong)*pcch ? length : (glong)*pcch - 1;
		memcpy(buffer, wide, count * sizeof(gunichar2));
		buffer[count] = 0;
	}
	if (buffer != NULL && length >= (glong)*pcch)
	{
		result = ERROR_MORE_DATA;
	}
	*pcch = length;
	g_free(wide);
	return result;
}

static UINT open_database(const gunichar2 *path, guint flags, MSIHANDLE *phDatabase, UINT failure)
{
	gchar *name = g_utf16_to_utf8(path, -1, NULL, NULL, NULL);
	LibmsiDatabase *database = name != NULL ? libmsi_database_new(name, flags, NULL, NULL) : NULL;
	g_free(name);
	if (database == NULL)
	{
		return failure;
	}
	*phDatabase = new_handle(database);
	return ERROR_SUCCESS;
}

EXPORT UINT MsiOpenPackageW(const gunichar2 *szPackagePath, MSIHANDLE *hProduct)
{
	return open_database(szPackagePath, LIBMSI_DB_FLAGS_READONLY, hProduct, ERROR_INSTALL_PACKAGE_OPEN_FAILED);
}

/* szPersist is one of msi.h's MSIDBOPEN_ values, 0 (read-only) to 4 (create direct). */
EXPORT UINT MsiOpenDatabaseW(const gunichar2 *szDatabasePath, uintptr_t szPersist, MSIHANDLE *phDatabase)
{
	static const guint flags[] = { LIBMSI_DB_FLAGS_READONLY, LIBMSI_DB_FLAGS_TRANSACT, 0, LIBMSI_DB_FLAGS_CREATE | LIBMSI_DB_FLAGS_TRANSACT, LIBMSI_DB_FLAGS_CREATE };
	if (szPersist >= G_N_ELEMENTS(flags))
	{
		return ERROR_INVALID_PARAMETER;
	}
	return open_database(szDatabasePath, flags[szPersist], phDatabase, ERROR_OPEN_FAILED);
}

EXPORT UINT MsiDatabaseOpenViewW(MSIHANDLE hDatabase, const gunichar2 *szQuery, MSIHANDLE *phView)
{
	LibmsiDatabase *database = get_handle(hDatabase, LIBMSI_TYPE_DATABASE);
	gchar *sql;
	LibmsiQuery *query;
	if (database == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	sql = g_utf16_to_utf8(szQuery, -1, NULL, NULL, NULL);
	query = sql != NULL ? libmsi_query_new(database, sql, NULL) : NULL;
	g_free(sql);
	if (query == NULL)
	{
		return ERROR_BAD_QUERY_SYNTAX;
	}
	*phView = new_handle(query);
	return ERROR_SUCCESS;
}

EXPORT UINT MsiViewExecute(MSIHANDLE hView, MSIHANDLE hRecord)
{
	LibmsiQuery *query = get_handle(hView, LIBMSI_TYPE_QUERY);
	LibmsiRecord *parameters = get_handle(hRecord, LIBMSI_TYPE_RECORD);
	if (query == NULL || (hRecord != 0 && parameters == NULL))
	{
		return ERROR_INVALID_HANDLE;
	}
	return libmsi_query_execute(query, parameters, NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

EXPORT UINT MsiViewFetch(MSIHANDLE hView, MSIHANDLE *phRecord)
{
	LibmsiQuery *query = get_handle(hView, LIBMSI_TYPE_QUERY);
	GError *error = NULL;
	LibmsiRecord *record;
	UINT result;
	if (query == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	record = libmsi_query_fetch(query, &error);
	if (record != NULL)
	{
		*phRecord = new_handle(record);
		return ERROR_SUCCESS;
	}
	/* libmsi ends a view with no record and no error. */
	result = error == NULL ? ERROR_NO_MORE_ITEMS : ERROR_FUNCTION_FAILED;
	g_clear_error(&error);
	return result;
}

EXPORT UINT MsiRecordGetStringW(MSIHANDLE hRecord, UINT iField, gunichar2 *szValueBuf, uint32_t *pcchValueBuf)
{
	LibmsiRecord *record = get_handle(hRecord, LIBMSI_TYPE_RECORD);
	gchar *value;
	UINT result;
	if (record == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	value = libmsi_record_is_null(record, iField) ? NULL : libmsi_record_get_string(record, iField);
	result = copy_out(value, szValueBuf, pcchValueBuf);
	g_free(value);
	return result;
}

EXPORT UINT MsiRecordClearData(MSIHANDLE hRecord)
{
	LibmsiRecord *record = get_handle(hRecord, LIBMSI_TYPE_RECORD);
	if (record == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	libmsi_record_clear(record);
	return ERROR_SUCCESS;
}

EXPORT UINT MsiViewClose(MSIHANDLE hView)
{
	LibmsiQuery *query = get_handle(hView, LIBMSI_TYPE_QUERY);
	if (query == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	libmsi_query_close(query, NULL);
	return ERROR_SUCCESS;
}

/* The package handle is the database itself, so a property is read from its Property table. */
EXPORT UINT MsiGetPropertyW(MSIHANDLE hInstall, const gunichar2 *szName, gunichar2 *szValueBuf, uint32_t *pcchValueBuf)
{
	LibmsiDatabase *database = get_handle(hInstall, LIBMSI_TYPE_DATABASE);
	LibmsiQuery *query;
	LibmsiRecord *parameters;
	LibmsiRecord *row = NULL;
	gchar *name;
	gchar *value = NULL;
	UINT result;
	if (database == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	query = libmsi_query_new(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", NULL);
	if (query == NULL)
	{
		return ERROR_FUNCTION_FAILED;
	}
	name = g_utf16_to_utf8(szName, -1, NULL, NULL, NULL);
	parameters = libmsi_record_new(1);
	libmsi_record_set_string(parameters, 1, name);
	if (libmsi_query_execute(query, parameters, NULL))
	{
		row = libmsi_query_fetch(query, NULL);
	}
	if (row != NULL)
	{
		value = libmsi_record_get_string(row, 1);
		g_object_unref(row);
	}
	result = copy_out(value, szValueBuf, pcchValueBuf);
	g_free(value);
	g_free(name);
	g_object_unref(parameters);
	libmsi_query_close(query, NULL);
	g_object_unref(query);
	return result;
}

EXPORT UINT MsiCloseHandle(MSIHANDLE hAny)
{
	gpointer object = get_handle(hAny, G_TYPE_OBJECT);
	if (object == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	g_ptr_array_index(handles, hAny - 1) = NULL;
	g_object_unref(object);
	return ERROR_SUCCESS;
}
