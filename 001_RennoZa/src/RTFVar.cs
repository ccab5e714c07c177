/*
 * Initialize ignores its RTF argument and returns an empty string.
 */
namespace RennoZa
{
  public class RTFVar
  {
    public static string Initialize(string RTF)
    {
      return "";
    }
  }
}
