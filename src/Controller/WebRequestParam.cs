/*
 * Carries a URL, a request body and its content type together.
 */
namespace talnenia.Controller
{
    public class WebRequestParam
    {
        public string Url { get; set; }

        public string Data { get; set; }

        public string ContentType { get; set; }
    }
}
