namespace Galvavio.XF {
}
