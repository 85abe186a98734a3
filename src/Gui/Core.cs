// ControlForm's files import this namespace; nothing in it is used.
namespace Garsania.Setup.Core
{
}
