/*
 * Declares a callback-based token request that reports a string on success or an int on failure.
 */
using System;

public interface IXSTSTokenFactory
{
    void GetToken(string httpVerb, string url, Action<string> onSuccess, Action<int> onFailure);
}
