/*
 * Appends a fixed suffix to the caller's string variable through a ref parameter.
 */
namespace WebHook2019
{
    public class ResultAppender
    {
        public ResultAppender()
        {
        }
        public void Test(ref string strResult)
        {
            // A null input becomes just the suffix.
            strResult += "-OutPut Test";
        }
    }
}
