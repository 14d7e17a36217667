using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Localization
{
  /// <summary>
  /// Класс представляет собой инструмент для работы с переводами на основе файлов .mo, сгенерированных утилитой GNU gettext
  /// </summary>
  public class Localization
  {
    /// <summary>
    /// Keyed by (msgid, msgctxt); an entry without context uses an empty context string.
    /// </summary>
    private readonly Dictionary<Tuple<string, string>, string> tr = new Dictionary<Tuple<string, string>, string>();
    
    /// <summary>
    /// Replaces all loaded translations. On any failure it returns false, and the table may be
    /// empty or half filled.
    /// </summary>
    public bool ImportFrom_MO(string filepath)
    {
      FileStream fs = null;
      bool needSwab = false;
      
      try
      {
        // Cleared before the file check, so a failed load leaves no old translations behind.
        tr.Clear();

        if (!filepath.FileExists())
        {
          // Файла нет: если указан только двухбуквенный код языка, пытаемся найти файл с регионом (например sv_SE.mo)
          string lidFileNameWithoutDomain = LongPath.GetFileNameWithoutExtension(filepath);
          // For a two-letter name such as "sv.mo", the first "sv_*.mo" file in the same folder is
          // used instead.
          if (lidFileNameWithoutDomain.Length == 2) // просто двухбуквенный lid
          {
            string[] fps = LongDirectory.GetFiles(LongPath.GetDirectoryName(filepath), lidFileNameWithoutDomain + @"_*.mo");
            if (!fps.IsNullOrEmpty())
              filepath = fps[0];
            else
              return false;
          }
          else
            return false;
        }

        fs = File.Open(filepath, FileMode.Open, FileAccess.Read);

        MOHeader engFileMO_Header = fs.ReadStruct<MOHeader>();

        // Проверяем, что файл - действительно перевод gettext (формат MO-файла)
        if (engFileMO_Header.sign != 0x950412de && engFileMO_Header.sign != 0xDE120495)
          return false;

        // Если порядок байт в файле не совпадает с порядком байт машины - то при чтении всех чисел надо переворачивать порядок байт
        needSwab = Gen.IsLittleEndian() != (engFileMO_Header.sign == 0x950412de);

        if (needSwab)
        {
          engFileMO_Header.numberOfStrings                   = engFileMO_Header.numberOfStrings.Swab();
          engFileMO_Header.offsetOfTableWithOriginalStrings  = engFileMO_Header.offsetOfTableWithOriginalStrings.Swab();
          engFileMO_Header.offsetOfTableWithTranslationStrings = engFileMO_Header.offsetOfTableWithTranslationStrings.Swab();
          engFileMO_Header.sizeOfHashingTable                = engFileMO_Header.sizeOfHashingTable.Swab();
          engFileMO_Header.offsetOfHashingTable              = engFileMO_Header.offsetOfHashingTable.Swab();
        }

        for (int i = 0; i < engFileMO_Header.numberOfStrings; ++i)
        {
          // 8 - sizeof(uint) * 2 - длина записи в таблице пар (длина строки - смещение строки)
          // в расчетах используем long, т.к. числа в файле - 32-битные беззнаковые
          long offOrg   = engFileMO_Header.offsetOfTableWithOriginalStrings    + i * 4 * 2;
          long offTrans = engFileMO_Header.offsetOfTableWithTranslationStrings + i * 4 * 2;

          // A pair is skipped when either string is empty or unreadable, so the empty msgid that
          // carries the header never enters the table.
          if (
            rr(offOrg,   out string msgid,  ref fs, needSwab) &&
            rr(offTrans, out string msgstr, ref fs, needSwab)
          )
          {
            // контекст отделяется от msgid символом \x4
            string msgctxt;
            var msgarr = msgid.Split('\x4').ToList();

            if (msgarr.Count > 1)
            {
              msgctxt = msgarr[0];
              msgid = msgarr[1];
            }
            else
            {
              msgctxt = "";
            }

            // A duplicate key is overwritten, so the last entry wins.
            tr[new Tuple<string, string>(msgid, msgctxt)] = msgstr;
          }
        }
        return true;
      }
      catch
      {
      }
      finally
      {
        fs?.Close();
      }

      return false;
    }

    /// <summary>
    /// Получить перевод
    /// </summary>
    /// <param name="text">Текст, который является идентификатором в базе переводов</param>
    /// <param name="context">контекст нужен, когда один и тот же текст (Порядок) разными словами (Orders) переводится на другие языки</param>
    /// <returns>найденный в коллекции перевод для указанного текста и контекста, либо (если перевод не найден) - text</returns>
    public string GetString(string text, string context)
    {
      if (tr.TryGetValue(new Tuple<string, string>(text, context), out string val))
        return val;

      return text;
    }

    /// <summary>
    /// Reads the length/offset entry at off, then that many UTF-8 bytes; a zero length returns
    /// false.
    /// </summary>
    private static bool rr(long off, out string result, ref FileStream fs, bool needSwab)
    {
      result = "";
      uint stringLength = 0, stringOffset = 0;

      if (   fs.TrySetPos(off)
          && fs.ReadUInt32(ref stringLength)
          && fs.ReadUInt32(ref stringOffset)
          && stringLength > 0)
      {
        if (needSwab)
        {
          stringLength = stringLength.Swab();
          stringOffset = stringOffset.Swab();
        }

        if (fs.TrySetPos(stringOffset))
        {
          result = fs.ReadUtf8String((int)stringLength);
          return !result.IsNullOrEmpty();
        }
      }

      return false;
    }

    /// <summary>
    /// Field order follows the MO header layout; ReadStruct fills it straight from the file bytes.
    /// </summary>
    private struct MOHeader
    {
      public uint sign;
      public uint fileFormatRevision;

      public uint numberOfStrings;
      public uint offsetOfTableWithOriginalStrings;
      public uint offsetOfTableWithTranslationStrings;
      public uint sizeOfHashingTable;
      public uint offsetOfHashingTable;
    };
  }
}
