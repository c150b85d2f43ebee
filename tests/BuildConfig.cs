// The build configuration for tests and tries against stubs/feijian-drop: its update key is the public
// half of stubs/feijian-drop/update-key.xml, in place of the maker's key in src/BuildConfig.cs.
namespace Feijian {
 internal static class BuildConfig {
  internal const string Origin="https://feijian-drop.example/";
  /// <summary>
  /// Public key used to verify update notices; replacing it means notices must be signed with the
  /// matching private key.
  /// </summary>
  internal const string UpdateModulus="imtwIYMZW9sg2zuzQz3doGAPqv16vn4hm6fx6fGZdkcpLrisSjsvYhMwRtSuSN7IKe4GrUCk69QFkSulHljQa9wdUmA8W7QP3LfaS2Zbjdtq9fUci2a4kVhPqAwTuDBdmj3yMM7tpJyMBrSZkOte0vKWRc+QoeRaHUDQKryf5VUvyR2N+HPh28zSTQR29FiRmjPOUC/CFEzIdEIaSQX+FcAWkWGJv53Fcnohp597m5M8oCse8TeokaJ+9w95UsQ87CSzmFRuFotwvm3gIGcQK3HHwmq99UHpUrY4V2Z3KmtWrkHjYMHp8Vl7ww+l4j2K5iQ3GLyAO9SVqdW9ilrS5Q==";
  internal const string UpdateExponent="AQAB";
 }
}
