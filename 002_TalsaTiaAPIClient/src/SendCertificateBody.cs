/*
 * Request body that names a quiz by id and gives an email address.
 */
namespace TalsaTia.APIClient
{
    public class SendCertificateBody
    {
        public int quiz_id { get; set; }
        public string email { get; set; }
    }
}
