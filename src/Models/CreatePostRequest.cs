namespace DorlaZo.Mobile.Models;

/// <summary>Body for creating a social post.</summary>
public class CreatePostRequest
{
    public long? Ticket { get; set; }
    public string Text { get; set; } = "";
    public string? Image { get; set; }
    public long? Mention { get; set; }
    public string? Link { get; set; }
    public PostAttachment? Attachment { get; set; }
}

/// <summary>Reply to a social image upload. Carries the reference
/// to embed in <see cref="CreatePostRequest.Image"/>.</summary>
public class SocialImageUploadResponse
{
    public string? Image { get; set; }
}
