/* Mends Mono's WinForms, not a Windows part: it declares libX11's XSetLocaleModifiers (a char * function)
   as returning bool, and on 64-bit ARM reads a non-NULL pointer whose lowest byte is 0 as a failure; it then
   writes to Console.Error, which the program's log has closed, and the start dies. world.sh maps this wrapper
   in for System.Windows.Forms only. */
char *XSetLocaleModifiers(const char *modifiers);

int ulaa_XSetLocaleModifiers(const char *modifiers)
{
    return XSetLocaleModifiers(modifiers) != 0;
}
