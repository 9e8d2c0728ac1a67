/*
 * Encrypts and decrypts page bytes with Rijndael, keyed from a password, using an initialization
 * vector that depends on the stream position of each page. Read notes the stream position before
 * reading and Write before writing, and both pass that position on. AugmentVector copies the base
 * vector and runs it through three byte-substitution rounds built by RandomMatrixCipher, so every
 * position gets its own vector. Because padding is off, ciphertext is exactly as long as
 * plaintext, so encrypted pages keep their size on disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Database.NET.Helpers;

namespace Database.NET.Engine.Core.PageIos
{
    internal class AesPageIo : IPageIo
    {
        private byte[] _key;
        private byte[] _initialVector;
        private SymmetricAlgorithm _algorithm;

        public AesPageIo(string password)
        {
            var salt = new byte[8];
            var bytes = Encoding.UTF32.GetBytes(password);

            _algorithm = new RijndaelManaged();
            // Without padding, TransformFinalBlock needs input made of whole cipher blocks, and
            // its output length equals its input length.
            _algorithm.Padding = PaddingMode.None;
            
            var derivedKey = new Rfc2898DeriveBytes(password, salt);
            // Key length is the algorithm's key size in bits divided by 8; the vector is the next
            // BlockSize/8 bytes from the same derivation, so it differs from the key.
            _key = derivedKey.GetBytes(_algorithm.KeySize / 8);
            _initialVector = derivedKey.GetBytes(_algorithm.BlockSize / 8);

            // Rounds 1 to 3 each get their own matrix and shape; AugmentVector applies them in
            // this order.
            _randomMatrixCipher = new RandomMatrixCipher[] {
                new RandomMatrixCipher(password, 1),
                new RandomMatrixCipher(password, 2),
                new RandomMatrixCipher(password, 3) };
        }

        public byte[] Read(Stream stream, int size)
        {
            // The position is taken before reading because reading moves the stream; it matches
            // the position Write used, so the same vector is rebuilt.
            var position = stream.Position;
            var data = stream.Read(size);
            var decryptedData = DecryptData(data, position);

            return decryptedData;
        }

        public void Write(Stream stream, byte[] data)
        {
            // EncryptData runs before the write, so stream.Position is still where the page
            // starts.
            var cryptoData = EncryptData(data, stream.Position);
            stream.Write(cryptoData);
        }

        private RandomMatrixCipher[] _randomMatrixCipher;

        /// <summary>
        /// Works on a copy so _initialVector stays unchanged between calls; pages at different
        /// positions get different vectors, so identical pages encrypt differently.
        /// </summary>
        private byte[] AugmentVector(long position)
        {
            var vector = new byte[_initialVector.Length];
            Buffer.BlockCopy(_initialVector, 0, vector, 0, vector.Length);

            for (int i = 0; i < _randomMatrixCipher.Length; i++)
            {
                _randomMatrixCipher[i].Encrypt(vector, position);
            }

            return vector;
        }

        public byte[] EncryptData(byte[] data, long position)
        {
            using (var encryptor = _algorithm.CreateEncryptor(_key, AugmentVector(position)))
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public byte[] DecryptData(byte[] cryptoData, long position)
        {
            using (var decryptor = _algorithm.CreateDecryptor(_key, AugmentVector(position)))
            {
                return decryptor.TransformFinalBlock(cryptoData, 0, cryptoData.Length);
            }
        }

        /// <summary>
        /// Byte substitution through a 256-entry permutation, offset by the stream position through
        /// a width-by-height shape.
        /// </summary>
        private class RandomMatrixCipher
        {
            private byte[] _matrix;
            private long _width;
            private long _height;

            private const int STORAGE_SIZE = 256 + 16;
            private const int MATRIX_SIZE = 256;

            public RandomMatrixCipher(string password, int round)
            {
                var bytes = Encoding.ASCII.GetBytes(password);
                var salt = new byte[8];
                // The salt is the first up to 8 ASCII bytes of the password; a shorter password
                // leaves the remaining salt bytes at zero.
                var length = Math.Min(bytes.Length, salt.Length);
                Buffer.BlockCopy(bytes, 0, salt, 0, length);
                // The round number is the iteration count, so each instance derives different
                // seeds.
                var derivedKey = new Rfc2898DeriveBytes(password, salt, round);
                var matrixSeed = derivedKey.GetBytes(MATRIX_SIZE);
                FillMatrix(matrixSeed);

                // The count is changed before the size byte is drawn; e.g. seeds summing to 32643
                // with round 2 give 32643 % 5 + 2 = 5.
                derivedKey.IterationCount = SumBytes(matrixSeed) % 5 + round;

                var sizeSeed = derivedKey.GetBytes(1)[0];

                // Gives an index from 0 to 5; e.g. sizeSeed 9 with round 2 gives (9 ^ 2) % 6 = 11
                // % 6 = 5, a 64 by 4 shape.
                var size = GetMatrixSize((sizeSeed ^ round) % 6);
                _width = size.width;
                _height = size.height;
            }

            private int SumBytes(byte[] data)
            {
                var sum = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    sum += data[i];
                }

                return sum;
            }

            /// <summary>
            /// Fills _matrix with a permutation of all 256 byte values: each seed, modulo the count
            /// of values left, picks one value to take out of the pool. E.g. seed 10 takes value 10
            /// from 256; if the next seed is also 10 it takes value 11, since 10 is gone.
            /// </summary>
            private void FillMatrix(byte[] seeds)
            {
                _matrix = new byte[MATRIX_SIZE];


                var availableValues = Enumerable.Range(0, byte.MaxValue + 1).Select(x => (byte)x).ToList<byte>();

                // A byte counter is enough because exactly 256 values are placed; it wraps to 0
                // only as the loop ends.
                byte i = 0;

                while (availableValues.Count > 0)
                {
                    var seed = seeds[i] % availableValues.Count;
                    var value = availableValues[seed];

                    availableValues.RemoveAt(seed);
                    _matrix[i] = value;
                    i++;
                }

            }

            private (int width, int height) GetMatrixSize(int size)
            {
                switch (size)
                {
                    case 0: return (2, 128);
                    case 1: return (4, 64);
                    case 2: return (8, 32);
                    case 3: return (16, 16);
                    case 4: return (32, 8);
                    case 5: return (64, 4);
                    case 6: return (128, 2);
                    default: throw new Exception($"Could not find matrix size {size}");
                }
            }

            public void Encrypt(byte[] data, long position)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // E.g. width 8, height 32, position 45: 45 / 32 × 32 = 32 plus 45 % 8 = 5
                    // gives 37, so byte 200 becomes _matrix[237]; the next byte uses position 46,
                    // giving 38.
                    var newPosition = ((position / _height) * _height) + (position % _width);
                    data[i] = _matrix[(newPosition + data[i]) % MATRIX_SIZE];
                    position++;
                }
            }
        }
    }
}
