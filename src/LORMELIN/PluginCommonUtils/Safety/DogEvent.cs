using LORMELIN.Helper;
using LORMELIN.Net;

namespace LORMELIN.PluginCommonUtils.Safety
{
    /// <summary>
    /// 加密狗时间问：加密狗信息
    /// </summary>
	class DogTimeQ : QuestionNetPackage
    {

    }

    /// <summary>
    /// 加密狗时间答：加密狗信息
    /// </summary>
	class DogTimeA: AnswerNetPackage
    {
        /// <summary>
        /// 加密狗时间
        /// </summary>
		public System.DateTime dogTime = System.DateTime.Now;
    }
}
