# The run modes of the llama.cpp stand-ins in this folder (llama-server, llama-fit-params, llama-perplexity, llama-quantize):
# a GGUF reader, the placement the arguments ask for, and what each program prints or serves from that.
import json, math, os, re, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# flag -> number of values; the flags these stand-ins know (LLAMA_STUB_LACKS="--a,--b" takes some away, as an older build)
FLAGS = {'-m': 1, '--model': 1, '-c': 1, '--ctx-size': 1, '-ctk': 1, '--cache-type-k': 1, '-ctv': 1, '--cache-type-v': 1,
         '--no-kv-offload': 0, '-fa': 1, '--flash-attn': 1, '-dev': 1, '--device': 1, '-ngl': 1, '--n-gpu-layers': 1,
         '-ts': 1, '--tensor-split': 1, '-sm': 1, '--split-mode': 1, '-mg': 1, '-ot': 1, '--override-tensor': 1, '--rpc': 1,
         '-b': 1, '--batch-size': 1, '-ub': 1, '--ubatch-size': 1, '-np': 1, '--parallel': 1, '-t': 1, '--threads': 1,
         '-tb': 1, '--threads-batch': 1, '--prio': 1, '--numa': 1, '--no-mmap': 0, '--mlock': 0, '-md': 1, '--model-draft': 1,
         '-ngld': 1, '--draft-max': 1, '-devd': 1, '--mmproj': 1, '--no-mmproj-offload': 0, '--host': 1, '--port': 1,
         '--api-key': 1, '-a': 1, '--alias': 1, '--jinja': 0, '--metrics': 0, '--no-webui': 0, '--temp': 1, '--top-p': 1,
         '--top-k': 1, '--min-p': 1, '--repeat-penalty': 1, '--presence-penalty': 1, '-n': 1, '--seed': 1, '--override-kv': 1,
         '-f': 1, '--file': 1, '--fit': 1}
KV_BYTES = {'f32': 4.0, 'f16': 2.0, 'bf16': 2.0, 'q8_0': 34 / 32, 'q4_0': 18 / 32, 'q4_1': 20 / 32, 'iq4_nl': 18 / 32, 'q5_0': 22 / 32, 'q5_1': 24 / 32}


def known():
    lacks = [x for x in os.environ.get('LLAMA_STUB_LACKS', '').split(',') if x]
    return {f: n for f, n in FLAGS.items() if f not in lacks}


def parse(argv, prog):
    k, a, i = known(), {}, 0
    while i < len(argv):
        f = argv[i]
        if f not in k:
            sys.stderr.write('error: invalid argument: %s\n' % f); sys.exit(1)
        if k[f] and i + 1 >= len(argv):
            sys.stderr.write('error: expected value for argument: %s\n' % f); sys.exit(1)
        v = argv[i + 1] if k[f] else True
        if f in ('-ctk', '--cache-type-k', '-ctv', '--cache-type-v') and v not in KV_BYTES:
            sys.stderr.write('error while handling argument "%s": Unsupported cache type: %s\n' % (f, v)); sys.exit(1)
        if f in ('-ot', '--override-tensor'): a.setdefault('-ot', []).append(v)
        else: a[{'--model': '-m', '--ctx-size': '-c', '--n-gpu-layers': '-ngl', '--device': '-dev', '--tensor-split': '-ts'}.get(f, f)] = v
        i += 1 + k[f]
    return a


def gguf(path):
    with open(path, 'rb') as fh: d = fh.read()
    if d[:4] != b'GGUF': raise ValueError('not a GGUF file')
    p = [8]
    def rd(fmt):
        v = struct.unpack_from('<' + fmt, d, p[0]); p[0] += struct.calcsize('<' + fmt); return v[0]
    def s():
        n = rd('Q'); v = d[p[0]:p[0] + n].decode('utf-8', 'replace'); p[0] += n; return v
    sc = {0: 'B', 1: 'b', 2: 'H', 3: 'h', 4: 'I', 5: 'i', 6: 'f', 7: '?', 10: 'Q', 11: 'q', 12: 'd'}
    def val(t):
        if t == 8: return s()
        if t == 9:
            et, n = rd('I'), rd('Q'); return [val(et) for _ in range(n)]
        return rd(sc[t])
    nt, nk = rd('Q'), rd('Q')
    kv, raw, info = {}, [], {}
    for _ in range(nk):
        k0 = p[0]; key = s(); kv[key] = val(rd('I')); raw.append((key, d[k0:p[0]]))
    ts = []
    for _ in range(nt):
        name = s(); nd = rd('I'); dims = [rd('Q') for _ in range(nd)]; info[name] = (dims, rd('I')); ts.append([name, rd('Q'), 0])
    align = kv.get('general.alignment', 32); start = (p[0] + align - 1) // align * align
    offs = sorted(t[1] for t in ts) + [len(d) - start]
    for t in ts: t[2] = offs[offs.index(t[1]) + 1] - t[1]
    arch = kv.get('general.architecture', 'llama')
    g = lambda k, dflt=0: kv.get(arch + '.' + k, dflt)
    heads = g('attention.head_count', 1) or 1
    return {'arch': arch, 'layers': g('block_count'), 'embd': g('embedding_length'), 'kvdim': g('embedding_length') * g('attention.head_count_kv', heads) // heads,
            'experts': g('expert_count'), 'used': g('expert_used_count'), 'ctx': g('context_length', 4096), 'tensors': ts, 'kvs': len(kv), 'path': path,
            'raw': raw, 'info': info, 'data': d, 'start': start, 'align': align}


def devices():
    out = []
    for d in os.environ.get('LLAMA_STUB_DEVICES', '').split(';'):
        if d: i, n, t, f = d.split('|'); out.append((i, n, int(t), int(f)))
    return out


def place(m, a):
    """Buffer name per tensor, from -dev, -ngl, -ts and the -ot rules (first match wins)."""
    devs = [x for x in a.get('-dev', '').split(',') if x and x != 'none'] or ([d[0] for d in devices()] if '-dev' not in a else [])
    ngl = min(int(a.get('-ngl', '-1')) if int(a.get('-ngl', '-1')) >= 0 else 999, m['layers'] + 1) if devs else 0
    ts = [float(x) for x in a['-ts'].split(',')] if '-ts' in a else [1.0] * len(devs)
    first = m['layers'] + 1 - ngl
    def layer_dev(l):
        if l < first or not devs: return 'CPU'
        x, c = (l - first) / max(1, m['layers'] - first) * sum(ts), 0
        for i, w in enumerate(ts):
            c += w
            if x < c: return devs[min(i, len(devs) - 1)]
        return devs[-1]
    rules = [r.rsplit('=', 1) for r in a.get('-ot', [])]
    out = {}
    for name, _, size in m['tensors']:
        buf = next((b for pat, b in rules if re.search(pat, name)), None)
        if buf is not None: print_err('tensor %s (%.2f MiB) buffer type overridden to %s' % (name, size / 1048576, buf))
        else:
            mb = re.match(r'blk\.(\d+)\.', name)
            buf = layer_dev(int(mb.group(1))) if mb else (devs[-1] if name.startswith('output') and ngl > m['layers'] else 'CPU')
        out[name] = buf
    return out, devs, ngl


def print_err(s, end='\n'):
    sys.stderr.write(s + end); sys.stderr.flush()


def kv_per_layer(m, a):
    ctx = int(a.get('-c', '4096')) or m['ctx']
    return ctx, ctx * m['kvdim'] * (KV_BYTES[a.get('-ctk', 'f16')] + KV_BYTES[a.get('-ctv', 'f16')])


def buffers(m, a, mapped):
    put, devs, ngl = place(m, a)
    sizes = {}
    for name, _, size in m['tensors']:
        b = put[name]; b = ('CPU_Mapped' if mapped else 'CPU') if b == 'CPU' else b
        sizes[b] = sizes.get(b, 0) + size
    return put, devs, ngl, sizes


def server(argv):
    a = parse(argv, 'llama-server')
    host, port, key = a.get('--host', '127.0.0.1'), int(a.get('--port', '8080')), a.get('--api-key')
    print_err('build: 6500 (1a2b3c4d) with cc (Debian 12.2.0-14) 12.2.0 for x86_64-linux-gnu')
    print_err('main: HTTP server is listening, hostname: %s, port: %d, http threads: 4' % (host, port))
    print_err('main: loading model')
    try: m = gguf(a.get('-m', ''))
    except Exception as e:
        print_err('gguf_init_from_file: failed to open GGUF file \'%s\' (%s)' % (a.get('-m', ''), e)); print_err('srv    load_model: failed to load model'); sys.exit(1)
    known_devs = [d[0] for d in devices()] + ['RPC[%s]' % e for e in a.get('--rpc', '').split(',') if e]
    for d in [x for x in a.get('-dev', '').split(',') if x and x != 'none']:
        if d not in known_devs: print_err('error while handling argument "-dev": invalid device: %s' % d); sys.exit(1)
    print_err("llama_model_loader: loaded meta data with %d key-value pairs and %d tensors from %s (version GGUF V3 (latest))" % (m['kvs'], len(m['tensors']), m['path']))
    print_err('print_info: arch = %s' % m['arch']); print_err('print_info: n_layer = %d' % m['layers'])
    put, devs, ngl, sizes = buffers(m, a, '--no-mmap' not in a)
    print_err('load_tensors: offloading %d repeating layers to GPU' % min(ngl, m['layers']))
    print_err('load_tensors: offloaded %d/%d layers to GPU' % (ngl, m['layers'] + 1))
    for b, s in sizes.items(): print_err('load_tensors: %12s model buffer size = %8.2f MiB' % (b, s / 1048576))
    for _ in range(min(100, max(4, len(m['tensors']) // 2))): print_err('.', end=''); time.sleep(0.01)
    print_err('')
    ctx, per = kv_per_layer(m, a)
    kvb = {}
    for l in range(m['layers']):
        b = 'CPU' if '--no-kv-offload' in a else put.get('blk.%d.attn_q.weight' % l, 'CPU')
        kvb[b] = kvb.get(b, 0) + per
    print_err('llama_context: n_ctx = %d' % ctx)
    for b, s in kvb.items(): print_err('llama_kv_cache: %10s KV buffer size = %8.2f MiB' % (b, s / 1048576))
    print_err('srv    load_model: model loaded')
    print_err('main: model loaded')
    alias = a.get('-a', a.get('--alias', os.path.basename(m['path'])))

    class H(BaseHTTPRequestHandler):
        def log_message(self, *x): pass
        def send(self, code, body, ctype='application/json'):
            b = body.encode(); self.send_response(code); self.send_header('Content-Type', ctype); self.send_header('Content-Length', str(len(b))); self.end_headers(); self.wfile.write(b)
        def authorized(self):
            if key and self.headers.get('Authorization', '') != 'Bearer ' + key:
                self.send(401, json.dumps({'error': {'code': 401, 'message': 'Invalid API Key', 'type': 'authentication_error'}})); return False
            return True
        def do_GET(self):
            if self.path == '/health': return self.send(200, '{"status":"ok"}')
            if self.path == '/': return self.send(200, '<!doctype html><title>llama.cpp</title><p>%s</p>' % alias, 'text/html')
            if not self.authorized(): return
            if self.path == '/v1/models': return self.send(200, json.dumps({'data': [{'id': alias}]}))
            self.send(404, '{"error":"not found"}')
        def do_POST(self):
            if not self.authorized(): return
            req = json.loads(self.rfile.read(int(self.headers.get('Content-Length', '0'))) or b'{}')
            chat = self.path == '/v1/chat/completions'
            if not chat and self.path != '/completion': return self.send(404, '{"error":"not found"}')
            prompt = ' '.join(str(x.get('content', '')) for x in req.get('messages', [])) if chat else str(req.get('prompt', ''))
            words = prompt.split()
            n = max(1, min(int(req.get('max_tokens', req.get('n_predict', 16)) or 16), len(words) + 4))
            text = ' '.join((['You', 'said:'] + words)[:n])
            t0 = time.time(); time.sleep(0.002 * len(words)); pms = (time.time() - t0) * 1000 + 0.1
            t1 = time.time(); time.sleep(0.003 * n); ems = (time.time() - t1) * 1000 + 0.1
            pt = max(1, len(words))
            tim = {'prompt_n': pt, 'prompt_ms': pms, 'prompt_per_second': pt * 1000 / pms, 'predicted_n': n, 'predicted_ms': ems, 'predicted_per_second': n * 1000 / ems}
            print_err('prompt eval time = %10.2f ms / %5d tokens (%8.2f ms per token, %8.2f tokens per second)' % (pms, pt, pms / pt, tim['prompt_per_second']))
            print_err('       eval time = %10.2f ms / %5d tokens (%8.2f ms per token, %8.2f tokens per second)' % (ems, n, ems / n, tim['predicted_per_second']))
            print_err('      total time = %10.2f ms / %5d tokens' % (pms + ems, pt + n))
            if chat:
                body = {'id': 'chatcmpl-%d' % int(t0 * 1000), 'object': 'chat.completion', 'created': int(t0), 'model': alias,
                        'choices': [{'index': 0, 'finish_reason': 'stop', 'message': {'role': 'assistant', 'content': text}}],
                        'usage': {'prompt_tokens': pt, 'completion_tokens': n, 'total_tokens': pt + n}, 'timings': tim}
            else: body = {'content': text, 'tokens_predicted': n, 'tokens_evaluated': pt, 'stop': True, 'timings': tim}
            self.send(200, json.dumps(body))
    try: srv = ThreadingHTTPServer((host, port), H)
    except OSError as e: print_err('main: couldn\'t bind HTTP server socket, hostname: %s, port: %d (%s)' % (host, port, e)); sys.exit(1)
    print_err('main: server is listening on http://%s:%d - starting the main loop' % (host, port))
    print_err('srv  update_slots: all slots are idle')
    srv.serve_forever()


def fit(argv):
    a = parse(argv, 'llama-fit-params')
    m = gguf(a.get('-m', ''))
    put, devs, ngl, sizes = buffers(m, a, True)
    ctx, per = kv_per_layer(m, a)
    for d in devs:
        model = sizes.get(d, 0) / 1048576
        kv = sum(per for l in range(m['layers']) if '--no-kv-offload' not in a and put.get('blk.%d.attn_q.weight' % l) == d) / 1048576
        comp = 64 + m['embd'] * int(a.get('-ub', '512')) * 4 * 4 / 1048576
        print('llama_params_fit: %s: projected to use %.0f MiB = %.0f MiB model + %.0f MiB context + %.0f MiB compute' % (d, model + kv + comp, model, kv, comp))
    print('llama_params_fit: n_ctx = %d, n_gpu_layers = %d' % (ctx, ngl))


def perplexity(argv):
    a = parse(argv, 'llama-perplexity')
    m = gguf(a.get('-m', ''))
    used = m['used']
    for o in [a.get('--override-kv', '')]:
        mo = re.match(r'.*\.expert_used_count=int:(\d+)$', o)
        if mo: used = int(mo.group(1))
    text = open(a.get('-f', ''), encoding='utf-8').read()
    words = re.findall(r'\w+', text.lower())
    if not words: print_err('perplexity: the text is empty'); sys.exit(1)
    freq = {}
    for w in words: freq[w] = freq.get(w, 0) + 1
    ent = -sum(c / len(words) * math.log(c / len(words)) for c in freq.values())
    ppl = math.exp(ent / 2)
    if m['experts'] and m['used']: ppl *= 1 + 0.6 * (1 - used / m['used']) ** 2
    print_err('perplexity: tokenizing the input .. tokenization took 1.2 ms')
    print_err('perplexity: calculating perplexity over %d chunks' % max(1, len(words) // 128))
    print('Final estimate: PPL = %.4f +/- %.5f' % (ppl, ppl * 0.02))


# quant type -> (general.file_type, ggml tensor type); ggml type -> (name, values a block, bytes a block)
QTYPES = {'Q8_0': (7, 8), 'Q6_K': (18, 14), 'Q5_K_M': (17, 13), 'Q4_K_M': (15, 12), 'Q3_K_M': (12, 11), 'Q2_K': (10, 10)}
GTYPES = {0: ('f32', 1, 4), 1: ('f16', 1, 2), 2: ('q4_0', 32, 18), 3: ('q4_1', 32, 20), 6: ('q5_0', 32, 22), 7: ('q5_1', 32, 24), 8: ('q8_0', 32, 34),
          10: ('q2_K', 256, 84), 11: ('q3_K', 256, 110), 12: ('q4_K', 256, 144), 13: ('q5_K', 256, 176), 14: ('q6_K', 256, 210), 30: ('bf16', 1, 2)}


def quantize(argv):
    """llama-quantize IN OUT TYPE: the same metadata with general.file_type set; 2-D weights retyped and sized from the type's blocks."""
    if len(argv) != 3: print_err('usage: llama-quantize model.gguf model-quant.gguf type'); sys.exit(1)
    src, dst, q = argv[0], argv[1], argv[2].upper()
    if q not in QTYPES: print_err('main: invalid ftype \'%s\'' % argv[2]); sys.exit(1)
    try: m = gguf(src)
    except Exception as e: print_err('llama_model_quantize: failed to quantize: %s: %s' % (src, e)); sys.exit(1)
    ftype, gt = QTYPES[q]; name_t, bn, bb = GTYPES[gt]; a = m['align']; d = m['data']
    ft = struct.pack('<Q', 17) + b'general.file_type' + struct.pack('<II', 4, ftype)
    kvs = [ft if k == 'general.file_type' else r for k, r in m['raw']] + ([] if 'general.file_type' in dict(m['raw']) else [ft])
    infos, blobs, off, before, after = [], [], 0, 0, 0
    for i, (name, o, size) in enumerate(m['tensors']):
        dims, t = m['info'][name]; n = math.prod(dims)
        blob = d[m['start'] + o:m['start'] + o + size]
        if len(dims) == 2 and name.endswith('.weight') and dims[0] % bn == 0 and t != gt:
            blob, t2 = bytes(n // bn * bb), gt
            print('[%4d/%4d] %36s - [%s], type = %6s, converting to %s .. size = %8.2f MiB -> %8.2f MiB' % (i + 1, len(m['tensors']), name,
                  ', '.join('%5d' % x for x in dims), GTYPES.get(t, ('type%d' % t,))[0], name_t, size / 1048576, len(blob) / 1048576))
        else:
            t2 = t; print('[%4d/%4d] %36s - [%s], type = %6s, size = %8.2f MiB' % (i + 1, len(m['tensors']), name, ', '.join('%5d' % x for x in dims), GTYPES.get(t, ('type%d' % t,))[0], size / 1048576))
        before += size; after += len(blob)
        infos.append(struct.pack('<Q', len(name.encode())) + name.encode() + struct.pack('<I', len(dims)) + b''.join(struct.pack('<Q', x) for x in dims) + struct.pack('<IQ', t2, off))
        blobs.append(blob + bytes(-len(blob) % a)); off += len(blobs[-1])
    head = d[:8] + struct.pack('<QQ', len(infos), len(kvs)) + b''.join(kvs) + b''.join(infos)
    with open(dst, 'wb') as fh: fh.write(head + bytes(-len(head) % a) + b''.join(blobs))
    print('llama_model_quantize_impl: model size  = %8.2f MiB' % (before / 1048576))
    print('llama_model_quantize_impl: quant size  = %8.2f MiB' % (after / 1048576))


if __name__ == '__main__':
    {'server': server, 'fit': fit, 'perplexity': perplexity, 'quantize': quantize}[sys.argv[1]](sys.argv[2:])
