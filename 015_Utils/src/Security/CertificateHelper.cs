using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using TaskProcessor.Communicator;


namespace Utils.Security
{
  /// <summary>
  /// Finds signing certificates by thumbprint, builds the signing certificate from a file or store,
  /// checks its chain, sets key PINs and inspects key storage.
  /// </summary>
  public class CertificateHelper
  {
    [DllImport("crypt32.dll", EntryPoint = "CryptFindLocalizedName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CryptFindLocalizedName(string pvSystemStoreName);

    public static X509Certificate2 FindCertificateByThumbprint(string thumbprint, StoreLocation? storeLocation, StoreName storeName, bool validOnly, out string errorDetails)
    {
      errorDetails = null;
      X509Certificate2 cert = null;

      try
      {
        if (thumbprint.IsNullOrWhiteSpace())
        {
          errorDetails = "The thumbprint cannot be empty";
          return null;
        }

        // Spaces and the invisible left-to-right and right-to-left marks are stripped, because
        // thumbprints copied from the Windows certificate dialog often carry them and Find would
        // then match nothing.
        string thumbprintStr = thumbprint.Replace(" ", "").Replace("\u200E", "").Replace("\u200F", "").ToUpperInvariant();
        if (storeLocation != null)
        {
          cert = FindCertificateByThumbprintInternal(thumbprintStr, storeLocation.Value, storeName, validOnly, out errorDetails);
        }
        else
        {
          // CurrentUser, cause suitable user certificates are more often stored there
          cert = FindCertificateByThumbprintInternal(thumbprintStr, StoreLocation.CurrentUser, storeName, validOnly, out errorDetails);
          // With no location given, the CurrentUser store is tried first and LocalMachine only
          // when nothing was found; the LocalMachine error then overwrites the first one.
          if (cert == null)
            cert = FindCertificateByThumbprintInternal(thumbprintStr, StoreLocation.LocalMachine, storeName, validOnly, out errorDetails);
        }
      }
      catch (Exception ex)
      {
        errorDetails = ex.Message;
      }
      finally
      {
        // Runs after either return path, so a null result always comes with some error text, even
        // when the thumbprint was simply absent.
        if (cert == null && errorDetails.IsNullOrEmpty())
          errorDetails = "Thumbprint not found: \"" + thumbprint + "\"";
      }

      return cert;
    }

    /// <summary>
    /// Returns the first match. When validOnly excludes a certificate that exists, a second
    /// unfiltered search tells the caller it was found but is not valid.
    /// </summary>
    internal static X509Certificate2 FindCertificateByThumbprintInternal(string thumbprint, StoreLocation storeLocation, StoreName storeName, bool validOnly, out string errorDetails2)
    {
      errorDetails2 = null;
      using (X509Store x509Store = new X509Store(storeName, storeLocation))
      {
        x509Store.Open(OpenFlags.ReadOnly);

        X509Certificate2Collection cc = x509Store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly);
        if (cc.Count > 0)
          return cc[0];

        if (x509Store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0)
          errorDetails2 = "The certificate was found, but is not valid";

        return null;
      }
    }

    /// <summary>
    /// Returns a certificate usable for signing, or null with the reason in errors. The certificate
    /// must have a private key, pass ValidateCertificate and survive a real test signature.
    /// </summary>
    public static X509Certificate2 CreateCertificate(Tp_SignerData data, Action<int> OnFirstSigning, out string errors, out string warnings)
    {
      errors = null;
      warnings = null;
      X509Certificate2 certForSigning = null;

      try
      {
        if (data.certSource == Tp_SignerData.Tp_CertSourceType.PersonalCertFile)
        {
          try
          {
            // Certificate keys are not persisted but ephemeral
            certForSigning = new X509Certificate2(data.certFilepath, data.password, X509KeyStorageFlags.EphemeralKeySet);
          }
          catch (CryptographicException)
          {
            // The file is loaded again into the machine key set only when the ephemeral load
            // throws a CryptographicException; other exceptions reach the outer catch.
            certForSigning = new X509Certificate2(data.certFilepath, data.password, X509KeyStorageFlags.MachineKeySet);
          }
        }
        else
        {
          // validOnly is false here because validity is judged below by ValidateCertificate, which
          // separates warnings from critical errors.
          var certFromStore = FindCertificateByThumbprint(data.certThumbprint, data.storeLocation, data.storeName, false, out errors);
          if (certFromStore != null)
            certForSigning = certFromStore;
        }
        
        if (certForSigning != null && !certForSigning.HasPrivateKey)
        {
          errors = "The certificate cannot be used for signing because it does not contain a PrivateKey.";
          certForSigning = null;
        }

        if (certForSigning != null)
        {
          // Only critical chain problems make the certificate invalid; warnings such as an
          // untrusted root are passed on and signing continues.
          var validationResult = ValidateCertificate(certForSigning);
          
          if (validationResult.IsValid)
          {
            warnings = validationResult.Warnings;
            
            try
            {
              // The callback gets 0 before the test signature and 1 in the finally block, so a
              // progress indicator is always closed, even when signing throws.
              OnFirstSigning?.Invoke(0);

              // Финальная, критическая проверка: пытаемся сделать реальную подпись данных!
              // Этот вызов проверяет не только наличие ключей в контейнере, но и работоспособность выбранного провайдера
              using (RSA algo = certForSigning.GetRSAPrivateKey())
              {
                // A certificate without an RSA key skips the test signature and is still returned.
                if (algo != null)
                {
                  byte[] data1 = { 1 };
                  // Функция выполнит сигн и обращение к сконфигурированному провайдеру
                  algo.SignData(data1, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
              }
            }
            catch (Exception ex)
            {
              // A failed test signature drops the certificate and keeps the full exception text,
              // including the stack trace, in errors.
              certForSigning = null;
              errors = ex.ToString();
              warnings = "The signing attempt failed with an error";
            }
            finally
            {
              OnFirstSigning?.Invoke(1);
            }
          }
          else
          {
            certForSigning = null;
            errors = validationResult.Errors;
            warnings = validationResult.Warnings;
          }
        }
      }
      catch (Exception ex)
      {
        errors = ex.Message;
      }

      return certForSigning;
    }

    /// <summary>
    /// Установить пин код для закрытого ключа сертификата
    /// </summary>
    /// <param name="cert"></param>
    /// <param name="pin">
    /// PIN-код. null или пустая строка - пин не устанавливается
    /// </param>
    public static bool TrySetPinForCertificate(X509Certificate2 cert, string pin, out string errorDetails)
    {
      errorDetails = null;

      // Если пин-код не передан (пустая строка или null), ничего не делаем
      if (string.IsNullOrWhiteSpace(pin))
        return true;

      // A blank PIN returns true before this check, so a null certificate is reported only when a
      // PIN is actually given.
      if (cert == null || !cert.HasPrivateKey)
      {
        errorDetails = (cert == null) ? "Invalid parameter: cert" : "The certificate does not contain a PrivateKey";
        return false;
      }

      try
      {
        // Falls back to the legacy PrivateKey property for keys that GetRSAPrivateKey does not
        // return as RSA.
        AsymmetricAlgorithm algo = cert.GetRSAPrivateKey();
        if (algo == null)
        {
          algo = cert.PrivateKey;
        }

        if (algo == null)
        {
          errorDetails = "The certificate does not contain a PrivateKey#2";
          return false;
        }

        // --- СЦЕНАРИЙ 1: Провайдер CNG ---
        if (algo is RSACng rsaCng)
        {
          try
          {
            // The software key storage provider takes the PIN as "Password"; every other CNG
            // provider gets "SmartCardPin".
            bool isSoftware = rsaCng.Key.Provider.Provider == "Microsoft Software Key Storage Provider";
            string propName = isSoftware ? "Password" : "SmartCardPin";

            // Передаем PIN-код! Библиотека Ncrypt кеширует пин в рамках отдельной сессии.
            CngProperty prop = new CngProperty(propName, System.Text.Encoding.Unicode.GetBytes(pin + "\0"), CngPropertyOptions.None);
            rsaCng.Key.SetProperty(prop);
            return true;
          }
          catch (CryptographicException)
          {
            // Ошибку установки пина здесь не считаем фатальной
            return true;
          }
        }

        // --- СЦЕНАРИЙ 2: Устаревший провайдер CryptoAPI ---
        if (algo is ICspAsymmetricAlgorithm cspAlgo && cspAlgo.CspKeyContainerInfo != null)
        {
          var keyInfo = cspAlgo.CspKeyContainerInfo;

          SecureString kyePassowrd_SecureStr = new SecureString();
          foreach (char ch in pin)
            kyePassowrd_SecureStr.AppendChar(ch);
          kyePassowrd_SecureStr.MakeReadOnly();
          try
          {
            // NoPrompt makes a wrong or missing PIN throw instead of opening a Windows password
            // dialog.
            CspProviderFlags flags = CspProviderFlags.NoPrompt; // блокируем системный запрос ввода пароля
            if (keyInfo.MachineKeyStore) flags |= CspProviderFlags.UseMachineKeyStore;
            CspParameters cspParams = new CspParameters(
                keyInfo.ProviderType,
                keyInfo.ProviderName,
                keyInfo.KeyContainerName)
            {
              KeyPassword = kyePassowrd_SecureStr,
              Flags = flags
            };

            // For RSA, the container is reopened with the PIN and one byte is signed, so a wrong
            // PIN surfaces here as a CryptographicException.
            if (algo is RSACryptoServiceProvider rsaProv)
            {
              // Открываем контейнер с ключами, передавая PIN-код в параметрах
              RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParams);
              var data_ = new byte[] { 1 };
              provider.SignData(data_, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            else if (Activator.CreateInstance(algo.GetType(), cspParams) == null)
            {
              errorDetails = "gostWithPin == null";
              return false;
            }

            return true;
          }
          catch (CryptographicException ex)
          {
            errorDetails = "Container authorization error (possibly incorrect PIN): " + ex.Message;
            return false;
          }
          finally
          {
            kyePassowrd_SecureStr.Dispose();
          }
        }
      }
      catch (Exception ex)
      {
        errorDetails = "Failed to set PIN: " + ex.Message;
        return false;
      }
      // Reached only when the key is neither CNG nor a CSP key with container info, so the PIN
      // could not be applied.
      return false;
    }

    /// <summary>
    /// Проверить закрытый ключ сертификата и определить, как он хранится:
    /// экспортируемый ли он, аппаратный ли, и имя считывателя (или контейнера)
    /// </summary>
    public static bool TryVerifyAndAnalyzeKeyStorage(X509Certificate2 cert, out bool isExportable, out bool isHardware, out string readerName, out string errorDetails)
    {
      isExportable = false;
      isHardware = false;
      readerName = "Unknown";
      errorDetails = null;

      if (cert == null || !cert.HasPrivateKey)
      {
        errorDetails = (cert == null) ? "Invalid parameter: cert" : "The certificate does not contain a PrivateKey";
        return false;
      }

      try
      {
        using (var rsa = cert.GetRSAPrivateKey())
        {
          // --- СЦЕНАРИЙ 1: RSACng API ---
          if (rsa is RSACng rsaCng)
          {
            var cngKey = rsaCng.Key;

            // САМЫЙ ВАЖНЫЙ ТЕСТ: Попытка подписать данные!
            // Если ключ недоступен, будет выброшено CryptographicException
            byte[] auditData = { 0x01 };
            // Runs before the storage properties are read, so a key that cannot sign makes the
            // method fail rather than report storage details.
            rsaCng.SignData(auditData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            isExportable = (cngKey.ExportPolicy & CngExportPolicies.AllowExport) != 0;

            // Определяем по имени провайдера, аппаратный ли ключ
            string provider = cngKey.Provider.Provider;
            // Hardware is guessed from substrings of the provider name, so a hardware provider
            // with another name is reported as software.
            isHardware = provider.Contains("SmartCard", StringComparison.OrdinalIgnoreCase) ||
                         provider.Contains("Hardware", StringComparison.OrdinalIgnoreCase) ||
                         provider.Contains("Rutoken", StringComparison.OrdinalIgnoreCase);

            // Читаем имя устройства / считывателя из свойств CNG
            if (cngKey.HasProperty("SmartCardReader", CngPropertyOptions.None))
            {
              var readerProp = cngKey.GetProperty("SmartCardReader", CngPropertyOptions.None);
              // The reader property is UTF-16 and ends with a NUL, which is trimmed off.
              readerName = System.Text.Encoding.Unicode.GetString(readerProp.GetValue()).TrimEnd('\0');
            }

            return true;
          }

          // --- СЦЕНАРИЙ 2: Legacy CryptoAPI ---
          // The key is the certificate's own cached PrivateKey object, so it is not disposed here:
          // later PIN setting or signing with the same certificate still uses it.
          var legacyKey = cert.PrivateKey;
          if (legacyKey is ICspAsymmetricAlgorithm cspAlgo && cspAlgo.CspKeyContainerInfo != null)
          {
            var keyInfo = cspAlgo.CspKeyContainerInfo;
            isExportable = keyInfo.Exportable;
            isHardware = keyInfo.HardwareDevice || keyInfo.Removable;

            // Prefers the unique container name and falls back to the provider name when it is
            // empty.
            if (!keyInfo.UniqueKeyContainerName.IsNullOrEmpty())
              readerName = keyInfo.UniqueKeyContainerName;
            else
              readerName = keyInfo.ProviderName;

            return true;
          }
        }
      }
      catch (Exception ex)
      {
        errorDetails = "TryVerifyAndAnalyzeKeyStorage failed: " + ex.Message;
      }

      return false;
    }

    /// <summary>
    /// Комплексная и безопасная проверка всех аспектов валидности сертификата (X.509):
    /// срок действия (Not Before / Not After), отзыв (OCSP / CRL), доверие к корневому УЦ, целостность цепочки и т.д.
    /// </summary>
    /// <param name="certificate">Сертификат для проверки</param>
    /// <returns>Результат проверки: IsValid - true если сертификат валиден; Errors - текст найденных ошибок; Warnings - предупреждения</returns>
    public static CertificateValidationResult ValidateCertificate(X509Certificate2 certificate)
    {
      // Null input and exceptions both give IsValid false with text in Errors.
      var result = new CertificateValidationResult();

      if (certificate == null)
      {
        result.IsValid = false;
        result.Errors = "Certificate object is null.";
        return result;
      }

      try
      {
        // Создаем цепочку сертификации (построитель)
        using (X509Chain chain = new X509Chain())
        {
          // Включаем онлайн-проверку статуса отзыва (OCSP / CRL).
          chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

          // The root is left out of revocation checks; the end certificate and intermediates are
          // still checked online.
          chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot; // Проверяем только конечный сертификат (и промежуточные)

          // Настраиваем таймаут на скачивание CRL списков, чтобы проверка не зависала, если CRL/OCSP сервер недоступен
          chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);

          // Собираем и проверяем всю цепочку (Build возвращает false если есть любые ошибки)
          bool isChainValid = chain.Build(certificate);

          if (isChainValid)
          {
            result.IsValid = true;
            return result;
          }

          // Если цепочка не собрана, разбираем причины по статусам
          System.Text.StringBuilder errorsBuilder = new System.Text.StringBuilder();
          System.Text.StringBuilder warningsBuilder = new System.Text.StringBuilder();
          
          bool hasCriticalErrors = false;

          foreach (var status in chain.ChainStatus)
          {
            // Each status becomes "Flag: text" on its own line; critical ones go to Errors and the
            // rest to Warnings.
            string statusMsg = string.Format("{0}: {1}", status.Status, status.StatusInformation.Trim());
            
            if (IsCriticalError(status.Status))
            {
              hasCriticalErrors = true;
              errorsBuilder.AppendLine(statusMsg);
            }
            else
            {
              warningsBuilder.AppendLine(statusMsg);
            }
          }

          // A chain that fails only on warning flags is still valid, for example an untrusted root
          // alone.
          result.IsValid = !hasCriticalErrors;
          
          if (errorsBuilder.Length > 0)
          {
            result.Errors = errorsBuilder.ToString().TrimEnd();
          }
          if (warningsBuilder.Length > 0)
          {
            result.Warnings = warningsBuilder.ToString().TrimEnd();
          }
        }
      }
      catch (Exception ex)
      {
        result.IsValid = false;
        result.Errors = $"Internal validation exception: {ex.Message}";
      }

      return result;
    }

    /// <summary>
    /// The default label shares the critical group, so any flag not listed as a warning counts as
    /// critical.
    /// </summary>
    private static bool IsCriticalError(X509ChainStatusFlags flag)
    {
      switch (flag)
      {
        // ---------------------------------------------------------
        // Критические ошибки (делают сертификат НЕВАЛИДНЫМ)
        // ---------------------------------------------------------
        case X509ChainStatusFlags.NotTimeValid:
        // Сертификат истек или еще не вступил в силу (Not Before / Not After)
        case X509ChainStatusFlags.NotTimeNested:
        // Срок действия дочернего сертификата не входит в срок действия родительского
        case X509ChainStatusFlags.Revoked:
        // Сертификат или его родительский УЦ отозван
        case X509ChainStatusFlags.NotSignatureValid:
        // Криптографическая подпись сертификата нарушена
        case X509ChainStatusFlags.InvalidBasicConstraints:
        // Нарушены базовые ограничения сертификата
        case X509ChainStatusFlags.InvalidNameConstraints:
        // Нарушены ограничения имен
        case X509ChainStatusFlags.InvalidPolicyConstraints:
        // Нарушены политики цепочки сертификата
        case X509ChainStatusFlags.InvalidExtension:
        // Наличие ошибочных расширений в сертификате
        case X509ChainStatusFlags.CtlNotTimeValid:
        // Список доверия (CTL) истек или не вступил в силу
        case X509ChainStatusFlags.CtlNotSignatureValid:
        // Криптографическая подпись списка доверия (CTL) нарушена
        default:
          return true;

        // ---------------------------------------------------------
        // Предупреждения (не делают сертификат невалидным)
        // ---------------------------------------------------------
        case X509ChainStatusFlags.UntrustedRoot:
        // Цепочка ведет к корневому УЦ, которого нет на этом ПК.
        case X509ChainStatusFlags.PartialChain:
        // В кеше компьютера не найдено промежуточных сертификатов для построения полной цепочки.
        case X509ChainStatusFlags.RevocationStatusUnknown:
        // Не удалось скачать CRL-файл или OCSP-ответ (сервер УЦ недоступен, нет интернета или прокси-сервер блокирует запрос).
        case X509ChainStatusFlags.OfflineRevocation:
        // Статус отзыва получен только из офлайн-источника.
        case X509ChainStatusFlags.NoIssuanceChainPolicy:
        // В сертификате нет расширения политик сертификата.
          return false;
      }
    }

    public static string GetCertmgrDisplayName(StoreName storeName) => GetCertmgrDisplayName(storeName.ToString());

    public static string GetCertmgrDisplayName(string shortName)
    {
      try
      {
        // Maps a system store name such as "My" to its localized display name; falls back to the
        // short name when the lookup fails or throws.
        IntPtr pResult = CryptFindLocalizedName(shortName);
        if (pResult != IntPtr.Zero)
          return Marshal.PtrToStringUni(pResult);
      }
      catch {}

      return shortName;
    }

    /// <summary>
    /// Результат комплексной проверки валидности сертификата
    /// </summary>
    public class CertificateValidationResult
    {
      /// <summary>Сертификат полностью валиден (НЕТ критических ошибок)</summary>
      public bool IsValid { get; set; }

      /// <summary>Список критических ошибок, из-за которых подписать нельзя</summary>
      public string Errors { get; set; }

      /// <summary>Нефатальные предупреждения (напр. UntrustedRoot)</summary>
      public string Warnings { get; set; }
    }
  }
}
