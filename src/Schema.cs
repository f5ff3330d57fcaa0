/*
 * Plain data shapes that Newtonsoft.Json maps to and from the chat service's JSON. They cover a
 * login token set, a session with its user, and a websocket envelope plus a typed message body.
 * They also cover outgoing text and image requests and the replies to sending and uploading.
 * Property names serve as the JSON keys, so renaming a property changes the key it reads and
 * writes.
 */
using Newtonsoft.Json;

namespace NorreNo;

public class ShopeeChatLogin
{
    public string token { get; set; }
    public string account_id { get; set; }
    public string app_id { get; set; }
}

public class ShopeeSession
{
    public string token { get; set; }
    public string p_token { get; set; }
    public ShopeeSessionUser user { get; set; }
    

    public int version { get; set; }
    public bool is_ccu_grey { get; set; }

    /// <summary>
    /// Unlike the snake_case fields, these are written under the exact keys DeviceID and Cookie. On
    /// reading, Newtonsoft matches names case-insensitively, so a key such as deviceid also fills
    /// them.
    /// </summary>
    public string DeviceID { get; set; }
    public string Cookie { get; set; }
}

public class ShopeeSessionUser
{
    /// <summary>
    /// The ids are long so that 64-bit values read without overflow. A number above Int32's range
    /// read into an int property would fail deserialization.
    /// </summary>
    public long id { get; set; }
    public string uid { get; set; }
    public string name { get; set; }
    public string type { get; set; }
    public string avatar { get; set; }
    /// <summary>
    /// The capital H is kept in the written key avatar_Hash. Reading still accepts avatar_hash
    /// through case-insensitive matching, and the same holds for shop_Id.
    /// </summary>
    public string avatar_Hash { get; set; }
    public string locale { get; set; }
    public long shop_Id { get; set; }
    public string country { get; set; }
    public string status { get; set; }
    public bool is_seller { get; set; }
}

public class ShopeeWsMessage
{
    public bool ack { get; set; }
    /// <summary>
    /// Kept as a raw string, so any structure inside it is not parsed by this class.
    /// </summary>
    public string message_content { get; set; }
    public string message_id { get; set; }
    public string message_type { get; set; }
    public string request_id { get; set; }
}
public class ShopeeWsMessageContent
{
    public string id { get; set; }
    public long shop_id { get; set; }
    public string request_id { get; set; }
    public long from_id { get; set; }
    public long to_id { get; set; }
    public long from_shop_id { get; set; }
    public long to_shop_id { get; set; }
    public string from_user_name { get; set; }
    public string to_user_name { get; set; }
    public long seller_uid { get; set; }
    public string type { get; set; }
    public int chat_type_int { get; set; }
    public ShopeeWsMsgContent content { get; set; }
    public string conversation_id { get; set; }
    public string source_type { get; set; }
    public long created_timestamp { get; set; }
    public string country { get; set; }
    public string created_at { get; set; }
    public int message_option { get; set; }
    public string crm_activity_id { get; set; }
    public long stored_time { get; set; }
    public bool send_by_yourself { get; set; }
    public bool warning { get; set; }
    public string business_tag { get; set; }
    public int entry_point { get; set; }
    public string faq_session_id { get; set; }
    /// <summary>
    /// The quoted message uses this same type, so it carries its own full set of fields. It is null
    /// when the key is absent.
    /// </summary>
    public ShopeeWsMessageContent quoted_msg { get; set; }
    public int biz_id { get; set; }
    public ShopeeWsMessageBotInfo chat_bot_info { get; set; }
    public string raw_content { get; set; }
    public ShopeeWsMessageLabelInfo label_info { get; set; }
}
/// <summary>
/// Holds the fields for text, image, video, product and sticker bodies together. Keys that are
/// absent keep their defaults, so a text-only message leaves url null and product_id 0.
/// </summary>
public class ShopeeWsMsgContent
{
    public string text { get; set; }
    public string url { get; set; }
    public string thumb_url { get; set; }
    public long thumb_height { get; set; }
    public long thumb_width { get; set; }
    public long file_server_id { get; set; }
    public bool unknown_qr_code { get; set; }
    public string vid { get; set; }
    public string video_url { get; set; }
    public long duration_seconds { get; set; }
    public long product_id { get; set; }
    public long shop_id { get; set; }
    public string product_name { get; set; }
    public string sticker_id { get; set; }
    public string sticker_name { get; set; }
    public string sticker_package_id { get; set; }
}
public class ShopeeWsMessageBotInfo
{
    public bool triggerd_by_server { get; set; }
}
public class ShopeeWsMessageLabelInfo
{
    public int label_type { get; set; }
}

/// <summary>
/// Only quoted_msg_id ignores nulls. Other unset strings here, such as entry_point or device_id,
/// are written as explicit JSON nulls.
/// </summary>
public class ShopeeMsgText
{
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeMsgContentText content { get; set; }
    public long shop_id { get; set; }
    public ShopeeMsgSendOption chat_send_option { get; set; }
    public string entry_point { get; set; }
    public string device_id { get; set; }
    public string source { get; set; }
    public ShopeeMsgPolicy re_policy { get; set; }
}

public class ShopeeMsgContentText
{
    public string text { get; set; }
    /// <summary>
    /// Null here drops the key from the output, so an unquoted reply serializes as {"text":"hi"}
    /// rather than carrying "quoted_msg_id":null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string quoted_msg_id { get; set; }
}

/// <summary>
/// Has the same envelope as ShopeeMsgText. Only the content type differs.
/// </summary>
public class ShopeeMsgImage
{
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeMsgContentImage content { get; set; }
    public long shop_id { get; set; }
    public ShopeeMsgSendOption chat_send_option { get; set; }
    public string entry_point { get; set; }
    public string device_id { get; set; }
    public string source { get; set; }
    public ShopeeMsgPolicy re_policy { get; set; }
}

/// <summary>
/// Shares url, url_hash, file_server_id and the thumb sizes with ShopeeRsUploadImage, whose
/// thumbnail field corresponds to thumb_url here.
/// </summary>
public class ShopeeMsgContentImage
{
    public int width { get; set; }
    public int height { get; set; }
    public string url_hash { get; set; }
    public string url { get; set; }
    public string thumb_url { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string quoted_msg_id { get; set; }
    public int thumb_width { get; set; }
    public int thumb_height { get; set; }
    public int file_server_id { get; set; }
}

public class ShopeeMsgSendOption
{
    /// <summary>
    /// Both flags default to false when not set.
    /// </summary>
    public bool force_send_cancel_order_warning { get; set; }
    public bool comply_cancel_order_warning { get; set; }
}

public class ShopeeMsgPolicy
{
    public string dfp_access_f { get; set; }
}

public class ShopeeRsSendText
{
    public string id { get; set; }
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeRsSendTextContent content { get; set; }
    public string conversation_id { get; set; }
    public long created_timestamp { get; set; }
    public string created_at { get; set; }
    /// <summary>
    /// Declared as object, so whatever JSON arrives is kept untyped, for example a JObject for a
    /// JSON object, or null.
    /// </summary>
    public object source_content { get; set; }
    public string source_type { get; set; }
    public int message_option { get; set; }
    public int to_id_status { get; set; }
}

public class ShopeeRsSendTextContent
{
    public string text { get; set; }
    public object vid { get; set; }
}

public class ShopeeRsUploadImage
{
    public string url { get; set; }
    public string thumbnail { get; set; }
    public string thumbnail_hash { get; set; }
    public int file_server_id { get; set; }
    public int thumb_height { get; set; }
    public int thumb_width { get; set; }
    public string url_hash { get; set; }
}

/// <summary>
/// Mirrors ShopeeRsSendText field for field, except that content describes an image.
/// </summary>
public class ShopeeRsSendImage
{
    public string id { get; set; }
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeRsSendImageContent content { get; set; }
    public string conversation_id { get; set; }
    public long created_timestamp { get; set; }
    public string created_at { get; set; }
    public object source_content { get; set; }
    public string source_type { get; set; }
    public int message_option { get; set; }
    public int to_id_status { get; set; }
}

public class ShopeeRsSendImageContent
{
    public string url { get; set; }
    public string thumb_url { get; set; }
    public int thumb_width { get; set; }
    public int thumb_height { get; set; }
    public object vid { get; set; }
}
