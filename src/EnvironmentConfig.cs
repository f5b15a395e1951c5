/*
 * Loads network settings (API root, version, keys and environment) from a JSON file, by default in
 * streaming assets, into a plain object. JsonUtility overwrites the fields, and then the
 * environment string is parsed into the enum.
 */
using System;
using System.IO;
using UnityEngine;

public class EnvironmentConfig
{
    public string ApiRoot => apiRoot;
    public string ApiVersion => apiVersion;

    public string EnvironmentAuthenticationKey => environmentAuthenticationKey;

    public string ApiKey => apiKey;

    public enum NetworkEnvironment : byte
    {
        Development = 1,
        Staging = 2,
        Production = 3,
        PublicTest = 4,
    }

    /// <summary>
    /// Stays Development when the file is missing or its environment text names no enum member.
    /// </summary>
    public NetworkEnvironment Environment { get; private set; } = NetworkEnvironment.Development;

    private const string FileName = "EnvironmentConfig.json";

    [SerializeField]
    private string apiRoot;

    [SerializeField]
    private string apiVersion;

    [SerializeField]
    private string environment;

    [SerializeField]
    private string environmentAuthenticationKey;

    [SerializeField]
    private string apiKey;

    public static EnvironmentConfig LoadFromFile(string configPath = "")
    {
        EnvironmentConfig config = new EnvironmentConfig();

        // An empty or whitespace-only path falls back to the default file location.
        if (string.IsNullOrWhiteSpace(configPath))
        {
            configPath = Path.Combine(Application.streamingAssetsPath, FileName);
        }

        // A missing file is not an error: the returned config keeps null strings and the
        // Development environment.
        if (File.Exists(configPath))
        {
            JsonUtility.FromJsonOverwrite(File.ReadAllText(configPath), config);

            // The parse is case-sensitive, so "production" fails and leaves Development in place.
            if (Enum.TryParse(config.environment, out NetworkEnvironment result))
            {
                config.Environment = result;
            }
        }

        return config;
    }
}
