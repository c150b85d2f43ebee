/*
 * Defines compile-time string constants for an origin address and an update modulus and exponent,
 * kept as encoded text.
 */
namespace Feijian {
 internal static class BuildConfig {
  internal const string Origin="https://feijian-drop.example/";
  /// <summary>
  /// These are const strings, so each use site embeds its own copy, and changing them means
  /// rebuilding every assembly that reads them.
  /// </summary>
  internal const string UpdateModulus="qZhBNnFWyuqqt34dQz1qlySYh0xZfRmqbkgdgPpplEwuxFOzD70bxnaMZCKsqkX9S00icILaV+SQ14GAFpkD8Od+sO1S32B8TFD84FglCxXtVITeqY/K2/LCjXYeW6QdHLPBNv5PfrTXRLFK9+pmRyiW74UdaZ3kMKRfPG34+Ql1xVuk+nrgtDAP0iVIfJ+XU1p3zk8g+rwCNTq6bOh2iYZda362KS1CchDoYcDXLNJDNc8GLW2IlNySqUYbBnEyC85DJcxpOa1+gYcKl/qzPzWDeksGsQSeIF+XlZkdSNcQWl/KzaEG9eepawsNQMZg1Y1FLbL/WMmqOG2vIvWM1JC76EHDSKclS6QdJgtQarfVXLvyt+UfXUzgzvfMv/KNwgzNCxV/D7WAM+q+ChmE9xtB1a/dfT3mczXscMt/0XtWH8+B4Fgh4eUfDOVo79h4NxarXilOr/bi81IMfuTNLjPP3u5kaKsGXsgQXYW/NjbNPKHD+oN74ORukjWqOz4h";
  internal const string UpdateExponent="AQAB";
 }
}
