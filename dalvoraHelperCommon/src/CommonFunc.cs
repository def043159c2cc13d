/*
 * An empty class whose only member is a parameterless constructor.
 */
using System.Web.Script.Serialization;

namespace dalvoraHelperCommon
{
    public class CommonFunc
    {
        public CommonFunc()
        {
        }
    }
}
