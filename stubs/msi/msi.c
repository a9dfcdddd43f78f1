/*
 * Stand-in for Windows Installer (msi.dll), which does not exist here. It exports just the entry
 * points that WexInstaller.Core.MSI.MsiInterop declares, with UTF-16 strings and Windows
 * Installer's return codes.
 * - Installed products are the lines of the text file named by MSI_STUB_PRODUCTS, each an upgrade
 *   code and a product code separated by white space.
 * - Packages are read through msitools' libmsi.
 */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <libmsi.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define INSTALLUILEVEL_DEFAULT 1
#define PRODUCT_CODE_LENGTH 38
#define MAX_HANDLES 64
#define MAX_PRODUCTS 256

static int ui_level = INSTALLUILEVEL_DEFAULT;
static LibmsiDatabase *handles[MAX_HANDLES];
static char upgrade[MAX_PRODUCTS][64], product[MAX_PRODUCTS][64];

/* Reads the products file into upgrade[i], product[i]; returns the number of lines read. */
static int read_products(void)
{
  const char *path = getenv("MSI_STUB_PRODUCTS");
  FILE *file = path ? fopen(path, "r") : NULL;
  int count = 0;
  if (!file) return 0;
  while (count < MAX_PRODUCTS && fscanf(file, "%63s %63s", upgrade[count], product[count]) == 2) count++;
  fclose(file);
  return count;
}

static char *to_utf8(const gunichar2 *text)
{
  return g_utf16_to_utf8(text, -1, NULL, NULL, NULL);
}

uint32_t MsiSetInternalUI(uint32_t level, void *window)
{
  int before = ui_level;
  ui_level = level;
  return before;
}

uint32_t MsiEnumRelatedProductsW(const gunichar2 *upgradeCode, uint32_t reserved, uint32_t index, gunichar2 *productBuf)
{
  int count = read_products();
  char *code = to_utf8(upgradeCode);
  uint32_t result = ERROR_NO_MORE_ITEMS;
  for (int i = 0; i < count; i++)
  {
    if (g_ascii_strcasecmp(upgrade[i], code) != 0 || index-- != 0) continue;
    /* The caller's buffer holds the 38 characters of a product code and the terminator. */
    int c = 0;
    for (; c < PRODUCT_CODE_LENGTH && product[i][c]; c++) productBuf[c] = product[i][c];
    productBuf[c] = 0;
    result = ERROR_SUCCESS;
    break;
  }
  g_free(code);
  return result;
}

uint32_t MsiConfigureProductExW(const gunichar2 *productCode, int level, int state, const gunichar2 *commandLine)
{
  int count = read_products();
  char *code = to_utf8(productCode), *command = to_utf8(commandLine);
  int found = 0;
  for (int i = 0; i < count; i++) found += g_ascii_strcasecmp(product[i], code) == 0;
  if (found && strstr(command, "REMOVE=ALL"))
  {
    FILE *file = fopen(getenv("MSI_STUB_PRODUCTS"), "w");
    for (int i = 0; i < count; i++)
    {
      if (g_ascii_strcasecmp(product[i], code) != 0) fprintf(file, "%s %s\n", upgrade[i], product[i]);
    }
    fclose(file);
  }
  g_free(code);
  g_free(command);
  return found ? ERROR_SUCCESS : ERROR_UNKNOWN_PRODUCT;
}

uint32_t MsiOpenPackageExW(const gunichar2 *packagePath, uint32_t options, uint32_t *handle)
{
  char *path = to_utf8(packagePath);
  LibmsiDatabase *database = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
  g_free(path);
  if (!database) return ERROR_INSTALL_PACKAGE_INVALID;
  for (int i = 0; i < MAX_HANDLES; i++)
  {
    if (handles[i]) continue;
    handles[i] = database;
    *handle = i + 1;
    return ERROR_SUCCESS;
  }
  g_object_unref(database);
  return ERROR_INSTALL_PACKAGE_INVALID;
}

/* Writes the property's value into valueBuf, which holds *length characters with the terminator;
 * a property that is not set reads as an empty string. */
uint32_t MsiGetPropertyW(uint32_t handle, const gunichar2 *name, gunichar2 *valueBuf, uint32_t *length)
{
  if (handle < 1 || handle > MAX_HANDLES || !handles[handle - 1]) return ERROR_INVALID_HANDLE;
  LibmsiQuery *query = libmsi_query_new(handles[handle - 1], "SELECT `Value` FROM `Property` WHERE `Property` = ?", NULL);
  LibmsiRecord *parameters = libmsi_record_new(1), *row = NULL;
  char *property = to_utf8(name), *value = NULL;
  libmsi_record_set_string(parameters, 1, property);
  if (query && libmsi_query_execute(query, parameters, NULL)) row = libmsi_query_fetch(query, NULL);
  if (row) value = libmsi_record_get_string(row, 1);
  glong units = 0;
  gunichar2 *text = g_utf8_to_utf16(value ? value : "", -1, NULL, &units, NULL);
  uint32_t result = ERROR_SUCCESS;
  if (*length <= (uint32_t)units) result = ERROR_MORE_DATA;
  else memcpy(valueBuf, text, (units + 1) * sizeof(gunichar2));
  *length = units;
  g_free(text);
  g_free(value);
  g_free(property);
  if (row) g_object_unref(row);
  g_object_unref(parameters);
  if (query) g_object_unref(query);
  return result;
}

uint32_t MsiCloseHandle(uint32_t handle)
{
  if (handle < 1 || handle > MAX_HANDLES || !handles[handle - 1]) return ERROR_INVALID_HANDLE;
  g_object_unref(handles[handle - 1]);
  handles[handle - 1] = NULL;
  return ERROR_SUCCESS;
}
