using Base;
using PELRAVIA;

namespace Messaging
{
}
