namespace SybeRa.Updater;

/// <summary>照会先・落とし先のアドレスが方針に合うかを決める。</summary>
public static class UrlRules
{
    /// <summary>
    /// https ならどこでもよい。http はループバックだけ、しかも方針が <see cref="UrlPolicy.Loopback"/> のときだけ。
    /// 相対のアドレスとそれ以外の方式は通さない。
    /// </summary>
    public static bool IsAllowed(Uri url, UrlPolicy policy)
    {
        // Scheme and IsLoopback throw on a relative Uri, so relative addresses are refused first.
        if (!url.IsAbsoluteUri)
        {
            return false;
        }

        if (url.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }

        return policy == UrlPolicy.Loopback && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback;
    }
}
