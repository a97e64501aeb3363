namespace RenneDor
{
    /// <summary>
    /// The values are TLS extension type numbers. The ushort base matches the 16-bit wire field, so
    /// 65281 fits.
    /// </summary>
    internal enum ExtensionType : ushort
    {

        /// <summary>
        /// server_name is 0, so a default ExtensionType reads as server_name.
        /// </summary>
        server_name = 0,
        max_fragment_length = 1,
        client_certificate_url = 2,
        trusted_ca_keys = 3,
        truncated_hmac = 4,
        status_request = 5,
        user_mapping = 6,
        client_authz = 7,
        server_authz = 8,
        cert_type = 9,
        /* ECC Cipher Suites */
        elliptic_curves = 10,
        ec_point_formats = 11,
        /* SRP */
        srp = 12,
        signature_algorithms = 13,
        /* RFC 5764 */
        use_srtp = 14,
        heartbeat = 15,
        /* ALPN */
        application_layer_protocol_negotiation = 16,
        /* Certificate Status Request v2 */
        status_request_v2 = 17,
        /* RFC 6962 */
        signed_certificate_timestamp = 18,
        /* Client/Server certificate types */
        client_certificate_type = 19,
        server_certificate_type = 20,
        padding = 21,
        /* RFC 7366 */
        encrypt_then_mac = 22,
        /* RFC 7627 */
        extended_master_secret = 23,
        /* RFC 4507 */
        session_ticket_tls = 35,
        /* not IANA assigned, draft-agl-tls-nextprotoneg-03 */
        next_protocol_negotiation = 13172,
        /* open question if validly part of protocol, used as distinguished value */
        renegotiation_info = 65281
    }
}
