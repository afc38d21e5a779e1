// Part of the FE2 stand-in: sends one state update to the FE2 OPC service's socket the way FE2
// does, as the JSON {id,type,value} encrypted with AES (key from the password by PBKDF2).
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FE2
{
    public static class Fe2Client
    {
        /// <returns>what the service replied</returns>
        public static string SendUpdate(string host, int port, string password, string id, string type, string value)
        {
            byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { id, type, value }));
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
                random.GetBytes(iv);
            }
            byte[] cipher;
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] key = new Rfc2898DeriveBytes(password, salt, 5000).GetBytes(aes.KeySize >> 3);
                using (var encryptor = aes.CreateEncryptor(key, iv))
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
            }
            string message = JsonConvert.SerializeObject(new
            {
                salt = Convert.ToBase64String(salt),
                iv = Convert.ToBase64String(iv),
                encryptedMessage = Convert.ToBase64String(cipher)
            });

            using (var client = new TcpClient(host, port))
            using (var stream = client.GetStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
