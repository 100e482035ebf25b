// Stand-in for the maker's HTTP transport (ixrevik-http-transport): the http handle and the io over
// it that the HTTP-based client engines share (sp_tables.h), handed on to libcurl.
#include <cstdlib>
#include <cstring>
#include <string>

#include <curl/curl.h>

#include "sp_export.h"
#include "sp_str.h"
#include "sp_tables.h"

namespace {

size_t on_body(char* p, size_t size, size_t n, void* out) {
    static_cast<std::string*>(out)->append(p, size * n);
    return size * n;
}

// After a redirect only the last response's headers are kept.
size_t on_header(char* p, size_t size, size_t n, void* out) {
    auto* h = static_cast<std::string*>(out);
    if (size * n >= 5 && std::strncmp(p, "HTTP/", 5) == 0) h->clear();
    h->append(p, size * n);
    return size * n;
}

int http_send(ixr_http*, const ixr_http_req* rq, ixr_http_resp* rs) {
    std::memset(rs, 0, sizeof *rs);
    CURL* c = curl_easy_init();
    if (!c || !rq || !rq->url) { rs->error = sp::dup("no request"); if (c) curl_easy_cleanup(c); return -1; }
    std::string method = rq->method && *rq->method ? rq->method : "GET", body, head;
    char errbuf[CURL_ERROR_SIZE] = "";
    curl_slist* list = nullptr;
    // "Name: value\r\n" lines, one curl header each.
    for (const char* h = rq->headers; h && *h;) {
        const char* e = std::strpbrk(h, "\r\n");
        std::string line = e ? std::string(h, e) : std::string(h);
        if (!line.empty()) list = curl_slist_append(list, line.c_str());
        h = e ? e + std::strspn(e, "\r\n") : h + line.size();
    }
    curl_easy_setopt(c, CURLOPT_URL, rq->url);
    if (method == "HEAD") curl_easy_setopt(c, CURLOPT_NOBODY, 1L);
    else if (method != "GET") curl_easy_setopt(c, CURLOPT_CUSTOMREQUEST, method.c_str());
    if (rq->body) {
        curl_easy_setopt(c, CURLOPT_POSTFIELDSIZE_LARGE, (curl_off_t)rq->body_len);
        curl_easy_setopt(c, CURLOPT_POSTFIELDS, rq->body);
    }
    curl_easy_setopt(c, CURLOPT_HTTPHEADER, list);
    long timeout = rq->timeout_ms > 0 ? rq->timeout_ms : 30000;
    curl_easy_setopt(c, CURLOPT_TIMEOUT_MS, timeout);
    curl_easy_setopt(c, CURLOPT_CONNECTTIMEOUT_MS, timeout < 10000 ? timeout : 10000L);
    curl_easy_setopt(c, CURLOPT_FOLLOWLOCATION, rq->follow_redirects ? 1L : 0L);
    curl_easy_setopt(c, CURLOPT_NOSIGNAL, 1L);
    curl_easy_setopt(c, CURLOPT_ERRORBUFFER, errbuf);
    curl_easy_setopt(c, CURLOPT_WRITEFUNCTION, on_body);
    curl_easy_setopt(c, CURLOPT_WRITEDATA, &body);
    curl_easy_setopt(c, CURLOPT_HEADERFUNCTION, on_header);
    curl_easy_setopt(c, CURLOPT_HEADERDATA, &head);
    CURLcode rc = curl_easy_perform(c);
    long status = 0;
    curl_easy_getinfo(c, CURLINFO_RESPONSE_CODE, &status);
    curl_slist_free_all(list);
    curl_easy_cleanup(c);
    if (rc != CURLE_OK) {
        rs->error = sp::dup(std::string(curl_easy_strerror(rc)) + (*errbuf ? std::string(": ") + errbuf : ""));
        return -1;
    }
    rs->status = (int)status;
    rs->headers = sp::dup(head);
    rs->body = reinterpret_cast<uint8_t*>(sp::dup(body));
    rs->body_len = body.size();
    return 0;
}

void http_free(ixr_http*, ixr_http_resp* rs) {
    if (!rs) return;
    std::free(rs->headers);
    std::free(rs->body);
    std::free(rs->error);
    std::memset(rs, 0, sizeof *rs);
}

int io_request(ixr_io* io, const ixr_http_req* rq, ixr_http_resp* rs) { return io->http->send(io->http, rq, rs); }
void io_free(ixr_io* io, ixr_http_resp* rs) { io->http->free_resp(io->http, rs); }

int io_get(ixr_io* io, const char* url, const char* headers, int timeout_ms, ixr_http_resp* rs) {
    ixr_http_req rq{"GET", url, headers, nullptr, 0, timeout_ms, 1};
    return io_request(io, &rq, rs);
}

// Reads n bytes at off; a server that ignores the Range header sends the whole body, which is cut
// here. Past the end, got is 0.
int io_read_range(ixr_io* io, const char* url, const char* headers, int64_t off, void* buf, size_t n, size_t* got) {
    *got = 0;
    if (n == 0) return 0;
    std::string h = (headers ? headers : "") + std::string("Range: bytes=") + std::to_string(off) + "-" +
                    std::to_string(off + (int64_t)n - 1) + "\r\n";
    ixr_http_resp rs;
    if (io_get(io, url, h.c_str(), 0, &rs) != 0) { io_free(io, &rs); return -1; }
    int rc = 0;
    if (rs.status == 206 || rs.status == 200) {
        size_t from = rs.status == 200 ? (size_t)off : 0;
        if (from < rs.body_len) *got = rs.body_len - from < n ? rs.body_len - from : n;
        if (*got) std::memcpy(buf, rs.body + from, *got);
    } else if (rs.status != 416) rc = -rs.status;
    io_free(io, &rs);
    return rc;
}

}  // namespace

SP_EXPORT void* ixrevik_http_winhttp() {
    static ixr_http http = [] {
        curl_global_init(CURL_GLOBAL_DEFAULT);
        return ixr_http{sizeof(ixr_http), 1, "libcurl", nullptr, http_send, http_free};
    }();
    return &http;
}

// One io per call, kept for the life of the process (the C# never frees it).
SP_EXPORT void* ixrevik_io_over_http(void* http, void* user) {
    if (!http) return nullptr;
    return new ixr_io{sizeof(ixr_io), 1, static_cast<ixr_http*>(http), user, io_request, io_get, io_read_range, io_free};
}
