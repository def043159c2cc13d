using System;
using System.Windows.Forms;

namespace galriRio
{
    /// <summary>
    /// 返回对象
    /// </summary>
    public class ReturnModel
    {
        /// <summary>
        /// 状态
        /// </summary>
        public String status { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public Object data { get; set; }

        /// <summary>
        /// Typed as Object, so any JSON shape fits here and the consumer must cast or inspect it.
        /// </summary>
        public Object resHeaders { get; set; }

        /// <summary>
        /// Also untyped; holds the response body in whatever shape it arrives.
        /// </summary>
        public Object resData { get; set; }

        public String message { get; set; }
    }
}
