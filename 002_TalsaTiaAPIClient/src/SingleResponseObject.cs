namespace TalsaTia.APIClient
{
    public class SingleResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; } //optional
        /// <summary>
        /// Typed as object, so Newtonsoft leaves a JSON object or array as JObject or JArray. Cast
        /// accordingly.
        /// </summary>
        public object data { get; set; } //to be determined as necessary
    }
}
