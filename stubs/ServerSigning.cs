// Stand-in for the maker's release signing: the public half of stubs/signing-key.pem, compiled
// only into the launcher of the stand-in package (stubs/make-package.sh), never the product build.
internal static class ServerSigning {
    internal const string PublicXml = "<RSAKeyValue><Modulus>xu2KXTqYkXaV10AgFoYlq9QxN9C2uD1A0UkbgXQE6N8Wy1j95LBlg4jOiTxZUn6lkn3hlfoa4OHmJNYX+zfLaYSo4voP5vaI3KlxHlN7vNvHG8Nl/leUJKQavtiOBU7UC1Lc6f9lHMDbav4yXumcbMWwXAaAlFnXzCr9EkHJ5KM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
