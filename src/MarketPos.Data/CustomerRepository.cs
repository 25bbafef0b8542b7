/*
 * Reads and writes cari records in the customer table together with their balance movements and
 * loyalty point movements. Every public method opens its own connection. AddTransaction and
 * AddPoints each have a self-contained overload that opens a transaction and delegates to an
 * overload running in the caller's transaction. That overload reads the current value, writes a
 * movement row carrying the new balance, and then stores that balance on the customer row. Phones
 * pass through PhoneColumns on every write and ReadPhone on every read, and ReadCustomer maps
 * columns by their position in Columns.
 */
using System.Globalization;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Cari hareketi (customer_transaction); BalanceCents hareket sonrasi bakiye.</summary>
public sealed record CustomerTransaction(
    long Id,
    long CustomerId,
    string Kind,
    long AmountCents,
    long BalanceCents,
    long? SaleId,
    string? Note,
    long? UserId,
    string? UserName,
    string? TerminalId,
    DateTime CreatedAt);

/// <summary>Puan hareketi (loyalty_movement); Balance hareket sonrasi puan, Description = note.</summary>
public sealed record LoyaltyMovement(
    long Id,
    long CustomerId,
    int Points,
    int Balance,
    long? SaleId,
    string? Description,
    string? UserName,
    DateTime CreatedAt);

/// <summary>Borcu gecikmis musteri: son borclanma ani ve o zamandan beri gecen gun.</summary>
public sealed record OverdueCustomer(Customer Customer, DateTime LastCharge, int DaysOpen);

/// <summary>
/// Cari hesaplar (musteri, tedarikci, tahsilat carisi), cari hareketleri ve sadakat puani.
/// <para>
/// Telefon alan sifreleme anahtariyla sifreli saklanir (<see cref="AlanSifreleme"/>);
/// tam telefonla arama phone_hmac (<see cref="TelefonArama"/>) uzerinden yapilir. Anahtar
/// verilmemisse telefon duz yazilir; KesinMod acikken anahtarsiz yazma reddedilir.
/// </para>
/// <para>
/// Cari hareketi ve puan hareketi degistirilemez/silinemez (tetikleyiciler); bakiye her
/// harekette hem harekete hem cariye yazilir.
/// </para>
/// </summary>
public sealed class CustomerRepository
{
    /// <summary>Sifreli telefonun baglami (AES-GCM ek verisi).</summary>
    private const string TelefonBaglami = "customer.phone";

    /// <summary>
    /// Twenty columns, at positions 0 to 19, are read by ReadCustomer in this order. Overdue adds
    /// last_charge as position 20, so a new column has to go at the end or both readers must
    /// change.
    /// </summary>
    private const string Columns = """
        c.id, c.name, c.phone, c.tax_number, c.address, c.balance_cents, c.discount_rate, c.is_active,
               c.credit_limit_cents, c.credit_warning_limit_cents, c.note, c.kind, c.points, c.sms_consent,
               c.custom1, c.custom2, c.custom3, c.is_settlement_account, c.created_at, c.updated_at
        """;

    private const string Select = "SELECT " + Columns + " FROM customer c";

    private readonly Database _db;
    /// <summary>
    /// Each key delegate is invoked every time a phone is written, read or searched. A null
    /// delegate turns that feature off.
    /// </summary>
    private readonly Func<byte[]>? _alanSifrelemeAnahtari;
    private readonly Func<byte[]>? _telefonHmacAnahtari;
    /// <summary>
    /// Strict mode is asked at each phone write, so a change takes effect without building a new
    /// repository.
    /// </summary>
    private readonly Func<bool>? _kesinMod;

    /// <summary />
    public CustomerRepository(
        Database database,
        Func<byte[]>? AlanSifrelemeAnahtari = null,
        Func<byte[]>? TelefonHmacAnahtari = null,
        Func<bool>? KesinMod = null)
    {
        _db = database;
        _alanSifrelemeAnahtari = AlanSifrelemeAnahtari;
        _telefonHmacAnahtari = TelefonHmacAnahtari;
        _kesinMod = KesinMod;
    }

    public Customer? FindById(long id)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = Select + " WHERE c.id = $id";
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        // An unknown id yields null.
        return reader.Read() ? ReadCustomer(reader) : null;
    }

    /// <summary>
    /// Ada gore (icerir) ya da tam telefon numarasina gore (phone_hmac) arar; terim bossa
    /// o tipteki tum cariler.
    /// </summary>
    public List<Customer> Search(
        string? term,
        bool onlyDebtors = false,
        int limit = 100,
        PartyKind kind = PartyKind.Customer,
        bool excludeSettlementAccounts = false)
    {
        // A blank term becomes null, which switches off the name and phone filter and lists the
        // whole kind up to limit.
        string? trimmed = string.IsNullOrWhiteSpace(term) ? null : term.Trim();
        // The term is hashed with the same function as PhoneColumns, so a phone is found only when
        // the whole number matches. Without the HMAC key only names are searched.
        string? hmac = trimmed is not null && _telefonHmacAnahtari is not null
            ? TelefonArama.Ozet(_telefonHmacAnahtari(), trimmed)
            : null;

        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The phone column may hold ciphertext, so it is never compared directly. The name uses
        // LIKE contains matching, in which a % or _ typed by the user acts as a wildcard.
        command.CommandText = Select + """
             WHERE c.kind = $kind
              AND ($debtors = 0 OR c.balance_cents > 0)
              AND ($excludeSettlement = 0 OR c.is_settlement_account = 0)
              AND ($term IS NULL OR c.name LIKE $like OR c.phone_hmac = $hmac)
            ORDER BY c.name
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$kind", (int)kind);
        // Flags are passed as 0 or 1 so each filter can be switched off inside the SQL through its
        // "= 0 OR" test.
        command.Parameters.AddWithValue("$debtors", onlyDebtors ? 1 : 0);
        command.Parameters.AddWithValue("$excludeSettlement", excludeSettlementAccounts ? 1 : 0);
        command.Parameters.AddWithValue("$term", (object?)trimmed ?? DBNull.Value);
        // With no term this becomes '%%', but the $term IS NULL test already lets every row
        // through.
        command.Parameters.AddWithValue("$like", "%" + trimmed + "%");
        command.Parameters.AddWithValue("$hmac", (object?)hmac ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", limit);
        return ReadCustomers(command);
    }

    /// <summary>
    /// Yeni cari. Bakiye ve puan sifirdan baslar (yalniz hareketlerle degisir); SMS izni
    /// <see cref="SetSmsConsent"/> ile verilir.
    /// </summary>
    public long Insert(Customer customer)
    {
        (object phone, object phoneHmac) = PhoneColumns(customer.Phone);
        string now = DateTime.UtcNow.ToString("O");
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // balance_cents, points and sms_consent are not in the column list and take the table's
        // defaults. They change only through AddTransaction, AddPoints and SetSmsConsent.
        command.CommandText = """
            INSERT INTO customer (name, phone, phone_hmac, tax_number, address, discount_rate, is_active,
                credit_limit_cents, credit_warning_limit_cents, note, kind, custom1, custom2, custom3,
                is_settlement_account, created_at, updated_at)
            VALUES ($name, $phone, $hmac, $tax, $address, $discount, $active, $limit, $warning, $note,
                $kind, $custom1, $custom2, $custom3, $settlement, $at, $at);
            SELECT last_insert_rowid();
            """;
        // Bind fills the parameters that INSERT and UPDATE share, so parameter names in both
        // statements must match it.
        Bind(command, customer, phone, phoneHmac);
        // $at serves both created_at and updated_at.
        command.Parameters.AddWithValue("$at", now);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Kart bilgilerini gunceller; bakiye, puan ve SMS izni burada degismez.</summary>
    public void Update(Customer customer)
    {
        (object phone, object phoneHmac) = PhoneColumns(customer.Phone);
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The phone and its hash are rebuilt from the plain phone on every save, so a record
        // stored plain is written encrypted once a key is set. Balance, points and consent columns
        // are absent, so they keep their values.
        command.CommandText = """
            UPDATE customer SET name = $name, phone = $phone, phone_hmac = $hmac, tax_number = $tax,
                address = $address, discount_rate = $discount, is_active = $active,
                credit_limit_cents = $limit, credit_warning_limit_cents = $warning, note = $note,
                kind = $kind, custom1 = $custom1, custom2 = $custom2, custom3 = $custom3,
                is_settlement_account = $settlement, updated_at = $at
            WHERE id = $id
            """;
        Bind(command, customer, phone, phoneHmac);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", customer.Id);
        // An unknown id updates nothing and raises no error.
        command.ExecuteNonQuery();
    }

    /// <summary>Cari hareket yazar ('borc' bakiyeyi arttirir, 'tahsilat' azaltir); yeni bakiyeyi dondurur.</summary>
    public long AddTransaction(
        long customerId,
        string type,
        long amountCents,
        long? saleId = null,
        string? description = null,
        long? userId = null,
        string? userName = null,
        string? terminalId = null)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // If the inner call throws, Commit is never reached and disposing the transaction rolls
        // back any partial write.
        long balance = AddTransaction(customerId, type, amountCents, connection, transaction, saleId, description,
            userId, userName, terminalId);
        transaction.Commit();
        return balance;
    }

    /// <summary>Cagiranin transaction'i icinde cari hareket; yeni bakiyeyi dondurur.</summary>
    public long AddTransaction(
        long customerId,
        string type,
        long amountCents,
        SqliteConnection connection,
        SqliteTransaction transaction,
        long? saleId = null,
        string? description = null,
        long? userId = null,
        string? userName = null,
        string? terminalId = null)
    {
        // Only these two kinds are accepted. The amount is always positive, and the kind gives the
        // sign.
        if (type is not ("borc" or "tahsilat"))
        {
            throw new ArgumentException($"Gecersiz cari hareket tipi: '{type}'.", nameof(type));
        }

        if (amountCents <= 0)
        {
            throw new ArgumentException("Cari hareket tutari sifirdan buyuk olmali.", nameof(amountCents));
        }

        long balance;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // This is a read-modify-write inside the given transaction. A missing customer throws
            // before anything is written.
            command.CommandText = "SELECT balance_cents FROM customer WHERE id = $id";
            command.Parameters.AddWithValue("$id", customerId);
            object? value = command.ExecuteScalar();
            if (value is null)
            {
                throw new InvalidOperationException($"Cari {customerId} bulunamadi.");
            }

            balance = Convert.ToInt64(value);
        }

        // For example, a balance of 5000 and a tahsilat of 7000 gives -2000. There is no lower
        // bound and no credit limit check here, so an overpayment leaves a negative balance, which
        // Receivables and Overdue then leave out.
        balance += type == "borc" ? amountCents : -amountCents;
        string now = DateTime.UtcNow.ToString("O");

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The movement row keeps the balance after it, so a statement can show a running
            // balance without summing earlier rows.
            command.CommandText = """
                INSERT INTO customer_transaction (customer_id, kind, amount_cents, balance_cents, sale_id, note,
                    user_id, user_name, terminal_id, created_at)
                VALUES ($c, $kind, $amount, $balance, $sale, $note, $uid, $uname, $terminal, $at)
                """;
            command.Parameters.AddWithValue("$c", customerId);
            command.Parameters.AddWithValue("$kind", type);
            command.Parameters.AddWithValue("$amount", amountCents);
            command.Parameters.AddWithValue("$balance", balance);
            command.Parameters.AddWithValue("$sale", (object?)saleId ?? DBNull.Value);
            command.Parameters.AddWithValue("$note", (object?)description ?? DBNull.Value);
            command.Parameters.AddWithValue("$uid", (object?)userId ?? DBNull.Value);
            command.Parameters.AddWithValue("$uname", (object?)userName ?? DBNull.Value);
            command.Parameters.AddWithValue("$terminal", (object?)terminalId ?? DBNull.Value);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The same value goes to the customer row. Both writes share the caller's transaction
            // and become permanent only when that transaction commits.
            command.CommandText = "UPDATE customer SET balance_cents = $balance, updated_at = $at WHERE id = $id";
            command.Parameters.AddWithValue("$balance", balance);
            command.Parameters.AddWithValue("$at", now);
            command.Parameters.AddWithValue("$id", customerId);
            command.ExecuteNonQuery();
        }

        return balance;
    }

    /// <summary>Puan ekler (eksi: harcar); yeni puan bakiyesini dondurur.</summary>
    public int AddPoints(
        long customerId,
        int points,
        long? saleId = null,
        string? description = null,
        string? userName = null)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // Commits only if the inner call returns; an insufficient-points throw leaves nothing
        // written.
        int balance = AddPoints(customerId, points, connection, transaction, saleId, description, userName);
        transaction.Commit();
        return balance;
    }

    /// <summary>
    /// Cagiranin transaction'i icinde puan hareketi. Bakiye eksiye dusecekse
    /// InvalidOperationException.
    /// </summary>
    public int AddPoints(
        long customerId,
        int points,
        SqliteConnection connection,
        SqliteTransaction transaction,
        long? saleId = null,
        string? description = null,
        string? userName = null)
    {
        int balance;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT points FROM customer WHERE id = $id";
            command.Parameters.AddWithValue("$id", customerId);
            object? value = command.ExecuteScalar();
            if (value is null)
            {
                throw new InvalidOperationException($"Cari {customerId} bulunamadi.");
            }

            // points may be negative to spend. SQLite returns integers as long, hence the
            // conversion.
            balance = Convert.ToInt32(value) + points;
        }

        // For example, a balance of 120 and points of -150 gives -30, and the message reports
        // bakiye 120, istenen 150; nothing is written. Zero points pass and record a zero
        // movement.
        if (balance < 0)
        {
            throw new InvalidOperationException($"Yetersiz puan: bakiye {balance - points}, istenen {-points}.");
        }

        string now = DateTime.UtcNow.ToString("O");
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO loyalty_movement (customer_id, points, balance, sale_id, note, user_name, created_at)
                VALUES ($c, $points, $balance, $sale, $note, $uname, $at)
                """;
            command.Parameters.AddWithValue("$c", customerId);
            command.Parameters.AddWithValue("$points", points);
            command.Parameters.AddWithValue("$balance", balance);
            command.Parameters.AddWithValue("$sale", (object?)saleId ?? DBNull.Value);
            command.Parameters.AddWithValue("$note", (object?)description ?? DBNull.Value);
            command.Parameters.AddWithValue("$uname", (object?)userName ?? DBNull.Value);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE customer SET points = $points, updated_at = $at WHERE id = $id";
            command.Parameters.AddWithValue("$points", balance);
            command.Parameters.AddWithValue("$at", now);
            command.Parameters.AddWithValue("$id", customerId);
            command.ExecuteNonQuery();
        }

        return balance;
    }

    /// <summary>Cari ekstresi, en yeniden eskiye.</summary>
    public List<CustomerTransaction> Statement(long customerId, int limit = 200)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // created_at is a UTC round-trip string, so text order is time order. id breaks ties
        // within the same instant.
        command.CommandText = """
            SELECT id, customer_id, kind, amount_cents, balance_cents, sale_id, note, user_id, user_name,
                   terminal_id, created_at
            FROM customer_transaction WHERE customer_id = $c
            ORDER BY created_at DESC, id DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$c", customerId);
        command.Parameters.AddWithValue("$limit", limit);
        List<CustomerTransaction> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new CustomerTransaction(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                reader.IsDBNull(5) ? null : reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetInt64(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                ParseTime(reader.GetString(10))));
        }

        return result;
    }

    /// <summary>Bakiyesi artida olan carilerin toplam alacagi ve sayisi.</summary>
    public (long TotalCents, int Count) Receivables(PartyKind kind = PartyKind.Customer)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // COALESCE gives 0 instead of NULL when nobody owes anything. The aggregate always returns
        // one row, so the Read below needs no check.
        command.CommandText = """
            SELECT COALESCE(SUM(balance_cents), 0), COUNT(*)
            FROM customer WHERE kind = $kind AND balance_cents > 0
            """;
        command.Parameters.AddWithValue("$kind", (int)kind);
        using SqliteDataReader reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt64(0), reader.GetInt32(1));
    }

    /// <summary>Odeme araclarina baglanabilen aktif tahsilat carileri.</summary>
    public List<Customer> SettlementAccounts()
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Only active settlement accounts are returned, whatever their kind.
        command.CommandText = Select + " WHERE c.is_settlement_account = 1 AND c.is_active = 1 ORDER BY c.name";
        return ReadCustomers(command);
    }

    /// <summary>
    /// Borcu olan ve son borclanmasi <paramref name="days"/> gunden eski musteriler, en eski
    /// borclanandan baslayarak.
    /// </summary>
    public List<OverdueCustomer> Overdue(int days, DateTime nowUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The subquery takes each customer's latest borc movement, and payments made since do not
        // move it. Only customers of the Customer kind who still owe are kept, oldest charge
        // first.
        command.CommandText = "SELECT " + Columns + """
            , t.last_charge
            FROM customer c
            JOIN (SELECT customer_id, MAX(created_at) AS last_charge FROM customer_transaction
                  WHERE kind = 'borc' GROUP BY customer_id) t ON t.customer_id = c.id
            WHERE c.kind = $kind AND c.balance_cents > 0 AND t.last_charge < $cutoff
            ORDER BY t.last_charge
            """;
        command.Parameters.AddWithValue("$kind", (int)PartyKind.Customer);
        // The cutoff is compared as text with stored created_at values, so nowUtc should be UTC
        // for its round-trip form to line up with theirs. For example, with days 30 a customer
        // last charged 45.7 days ago qualifies, and DaysOpen is 45 because the cast truncates.
        command.Parameters.AddWithValue("$cutoff", nowUtc.AddDays(-days).ToString("O"));
        List<OverdueCustomer> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // last_charge is column 20, right after the twenty customer columns.
            DateTime lastCharge = ParseTime(reader.GetString(20));
            result.Add(new OverdueCustomer(ReadCustomer(reader), lastCharge, (int)(nowUtc - lastCharge).TotalDays));
        }

        return result;
    }

    /// <summary>Puan hareketleri, en yeniden eskiye.</summary>
    public List<LoyaltyMovement> PointHistory(long customerId, int limit = 100)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, customer_id, points, balance, sale_id, note, user_name, created_at
            FROM loyalty_movement WHERE customer_id = $c
            ORDER BY created_at DESC, id DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$c", customerId);
        command.Parameters.AddWithValue("$limit", limit);
        List<LoyaltyMovement> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new LoyaltyMovement(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetInt32(2),
                reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetInt64(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                ParseTime(reader.GetString(7))));
        }

        return result;
    }

    /// <summary>SMS (ticari ileti) iznini ve iznin degistigi ani yazar.</summary>
    public void SetSmsConsent(long customerId, bool consent)
    {
        string now = DateTime.UtcNow.ToString("O");
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // sms_consent_at is rewritten on every call, even when consent does not change.
        command.CommandText = """
            UPDATE customer SET sms_consent = $consent, sms_consent_at = $at, updated_at = $at
            WHERE id = $id
            """;
        command.Parameters.AddWithValue("$consent", consent ? 1 : 0);
        command.Parameters.AddWithValue("$at", now);
        command.Parameters.AddWithValue("$id", customerId);
        command.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand command, Customer customer, object phone, object phoneHmac)
    {
        command.Parameters.AddWithValue("$name", customer.Name);
        command.Parameters.AddWithValue("$phone", phone);
        command.Parameters.AddWithValue("$hmac", phoneHmac);
        command.Parameters.AddWithValue("$tax", (object?)customer.TaxNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$address", (object?)customer.Address ?? DBNull.Value);
        command.Parameters.AddWithValue("$discount", customer.DiscountRate);
        command.Parameters.AddWithValue("$active", customer.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$limit", customer.CreditLimitCents);
        command.Parameters.AddWithValue("$warning", customer.CreditWarningLimitCents);
        command.Parameters.AddWithValue("$note", (object?)customer.Note ?? DBNull.Value);
        command.Parameters.AddWithValue("$kind", (int)customer.Kind);
        command.Parameters.AddWithValue("$custom1", (object?)customer.Custom1 ?? DBNull.Value);
        command.Parameters.AddWithValue("$custom2", (object?)customer.Custom2 ?? DBNull.Value);
        command.Parameters.AddWithValue("$custom3", (object?)customer.Custom3 ?? DBNull.Value);
        command.Parameters.AddWithValue("$settlement", customer.IsSettlementAccount ? 1 : 0);
    }

    /// <summary>Saklanacak telefon (anahtar varsa sifreli) ve arama ozeti.</summary>
    private (object Phone, object PhoneHmac) PhoneColumns(string? phone)
    {
        // An empty or whitespace phone stores NULL in both columns, so it can never be found by
        // phone search.
        if (string.IsNullOrWhiteSpace(phone))
        {
            return (DBNull.Value, DBNull.Value);
        }

        // The hash depends only on the HMAC key and is computed whether or not the phone is
        // encrypted. Without an HMAC key, phone_hmac is left NULL.
        object hmac = (_telefonHmacAnahtari is null ? null : TelefonArama.Ozet(_telefonHmacAnahtari(), phone))
            ?? (object)DBNull.Value;
        if (_alanSifrelemeAnahtari is null)
        {
            // With no encryption key the phone is stored as given, unless strict mode answers
            // true. In that case the write throws and nothing is saved.
            if (_kesinMod?.Invoke() ?? false)
            {
                throw new InvalidOperationException("Telefon icin sifreleme anahtari yok; kesin modda duz yazilamaz.");
            }

            return (phone, hmac);
        }

        // TelefonBaglami is passed to both Sifrele and Coz. Changing it would make phones already
        // stored unreadable.
        return (AlanSifreleme.Sifrele(_alanSifrelemeAnahtari(), phone, TelefonBaglami), hmac);
    }

    private string? ReadPhone(string? stored)
    {
        // Values not recognised as encrypted are returned unchanged, so phones written before a
        // key existed can still be read.
        if (stored is null || !AlanSifreleme.SifreliMi(stored))
        {
            return stored;
        }

        if (_alanSifrelemeAnahtari is null)
        {
            // An encrypted phone with no key throws, which fails the whole read or list it belongs
            // to.
            throw new InvalidOperationException("Telefon sifreli; sifreleme anahtari yok.");
        }

        return AlanSifreleme.Coz(_alanSifrelemeAnahtari(), stored, TelefonBaglami);
    }

    private List<Customer> ReadCustomers(SqliteCommand command)
    {
        List<Customer> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(ReadCustomer(reader));
        }

        return result;
    }

    /// <summary>
    /// Column positions follow Columns. Flags are stored as 0 or 1 and read as true only for 1.
    /// </summary>
    private Customer ReadCustomer(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Name = reader.GetString(1),
        Phone = ReadPhone(reader.IsDBNull(2) ? null : reader.GetString(2)),
        TaxNumber = reader.IsDBNull(3) ? null : reader.GetString(3),
        Address = reader.IsDBNull(4) ? null : reader.GetString(4),
        BalanceCents = reader.GetInt64(5),
        DiscountRate = reader.GetInt32(6),
        IsActive = reader.GetInt32(7) == 1,
        CreditLimitCents = reader.GetInt64(8),
        CreditWarningLimitCents = reader.GetInt64(9),
        Note = reader.IsDBNull(10) ? null : reader.GetString(10),
        Kind = (PartyKind)reader.GetInt32(11),
        Points = reader.GetInt32(12),
        SmsConsent = reader.GetInt32(13) == 1,
        Custom1 = reader.IsDBNull(14) ? null : reader.GetString(14),
        Custom2 = reader.IsDBNull(15) ? null : reader.GetString(15),
        Custom3 = reader.IsDBNull(16) ? null : reader.GetString(16),
        IsSettlementAccount = reader.GetInt32(17) == 1,
        CreatedAt = ParseTime(reader.GetString(18)),
        UpdatedAt = ParseTime(reader.GetString(19)),
    };

    /// <summary>
    /// RoundtripKind keeps the UTC kind that the "O" format wrote, so parsed times line up with
    /// DateTime.UtcNow in Overdue.
    /// </summary>
    private static DateTime ParseTime(string value) =>
        DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);
}
