/*
 * Holds one two-field record, an id and a name, each of a caller-chosen type.
 */
namespace NFC_test
{
    /// <summary>
    /// CSV出力サンプル用の2項目レコード
    /// </summary>
    public class Company<T1, T2>
    {
        public T1 Id { get; set; }
        public T2 Name { get; set; }

        public Company(T1 id, T2 name)
        {
            Id = id;
            Name = name;
        }
    }
}
