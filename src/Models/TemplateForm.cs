namespace Models
{
    /// <summary>
    /// One push message for one user.
    /// </summary>
    public class TemplateForm
    {
        public string UserId { get; set; }
        public string Message { get; set; }
    }
}
