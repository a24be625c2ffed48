/*
 * Carries a result as a status string, a message and a remaining transfer count.
 */
namespace SeldaNex;

public sealed class LicenseResult
{
    public string Status = "error";
    public string Message = "";
    public int TransfersLeft;
    /// <summary>
    /// Case-sensitive match, so a fresh instance still holding "error" is not Ok.
    /// </summary>
    public bool Ok => Status == "ok";
}
